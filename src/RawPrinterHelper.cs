/*
 * Hands a byte array to a named Windows printer as one spooler document. It opens the printer,
 * starts a level-1 document of datatype RAW with a single page, writes the bytes, then ends the
 * page and the document, and closes the handle in a finally block. The caller gets true only when
 * the spooler reports every byte written.
 */
using System;
using System.Runtime.InteropServices;

namespace EvvaNo
{
    // Sends bytes untouched to a printer through the Windows spooler as one RAW document (ESC/POS jobs, drawer pulses).
    internal static class RawPrinterHelper
    {
        /// <summary>
        /// Sequential layout with Unicode strings, matching the level-1 document info that
        /// StartDocPrinterW takes. Leaving pOutputFile null sends the job to the printer rather
        /// than to a file.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo
        {
            public string? pDocName;
            public string? pOutputFile;
            public string? pDatatype;
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string pPrinterName, out IntPtr phPrinter, IntPtr pDefault);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr hPrinter, int level, [In] DocInfo pDocInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr hPrinter);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr hPrinter, byte[] pBytes, int dwCount, out int dwWritten);

        public static bool SendBytesToPrinter(string printerName, byte[] bytes)
        {
            if (!OpenPrinter(printerName, out var hPrinter, IntPtr.Zero)) return false;
            var written = 0;
            try
            {
                // RAW tells the spooler to pass the bytes on to the printer without driver
                // rendering.
                var doc = new DocInfo { pDocName = "EvvaNo receipt", pDatatype = "RAW" };
                if (StartDocPrinter(hPrinter, 1, doc) == 0) return false;
                if (StartPagePrinter(hPrinter))
                {
                    WritePrinter(hPrinter, bytes, bytes.Length, out written);
                    EndPagePrinter(hPrinter);
                }
                EndDocPrinter(hPrinter);
            }
            finally
            {
                ClosePrinter(hPrinter);
            }
            // If the page never starts, written stays 0, so the result is false unless the array
            // is empty.
            return written == bytes.Length;
        }
    }
}
