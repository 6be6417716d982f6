/*
 * Downloads each pdfLinks entry from baseURL plus its FileURL and saves it under outputPath, in a
 * folder picked from the URL prefix. Cancellation is checked before each file, and progress is
 * reported as a percentage of pdfs.Count. A file is written only when IsInsideFolder confirms its
 * resolved path stays inside the target folder. The return is pdfs.Count even when cancelled
 * early.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;

namespace FetchAIP
{
    // using returned pdf links, download the pdfs 
    class Download
    {
        public int DownloadAIP(BackgroundWorker bwDownloader, string baseURL, Queue<pdfLinks> pdfs, string outputPath)
        {
            int progress = 0;
            foreach (var item in pdfs)
            {
                if (bwDownloader.CancellationPending)
                {
                    break;
                }

                byte[] downloadedData;
                using (var client = new WebClient())
                {
                    downloadedData = client.DownloadData(baseURL + item.FileURL);
                }
                // Counted after the download but before the write, so a skipped write still
                // advances progress.
                progress++;

                // For "pdf/NZAA_1.pdf" this is 4, so Substring(4, 4) gives "NZAA". Substring
                // throws if fewer than four characters follow.
                int indexOfSlash = item.FileURL.IndexOf("/") + 1;

                // awesome conditional for creating folder names. 
                string folderName = item.FileURL.StartsWith("pdf/NZ")
                    ? item.FileURL.Substring(indexOfSlash, 4)
                    : item.FileURL.StartsWith("pdf/GEN")
                        ? "_AIP_GEN"
                        : item.FileURL.StartsWith("pdf/ENR")
                            ? "_AIP_ENR"
                            : item.FileURL.StartsWith("pdf/AD")
                                ? "_AIP_AD1"
                                : item.FileURL.StartsWith("pdf/sup")
                                    ? "_AIP_SUP"
                                    : "_AIP_UNKNOWN";

                if (!Directory.Exists(outputPath + @"\" + folderName))
                {
                    Directory.CreateDirectory(outputPath + @"\" + folderName);
                }

                string filePath;
                // Replace removes every match, not only the prefix: "pdf/GEN_1.pdf" is saved as
                // _AIP_GEN\GEN_1.pdf.
                if (item.FileURL.Contains("supplements"))
                {
                    filePath = outputPath + @"\" + folderName + @"\" + item.FileURL.Replace(@"pdf/supplements/", string.Empty);
                }
                else
                {
                    filePath = outputPath + @"\" + folderName + @"\" + item.FileURL.Replace(@"pdf/", string.Empty);
                }

                // Files that resolve outside the folder are skipped without an error.
                if (IsInsideFolder(outputPath + @"\" + folderName, filePath))
                {
                    File.WriteAllBytes(filePath, downloadedData);
                }

                // For example, the third of twelve files reports 3 / 12 * 100 = 25.
                bwDownloader.ReportProgress((int)((double)progress / pdfs.Count * 100));
            }
            return pdfs.Count;
        }

        /// <summary>
        /// Adding a trailing separator keeps a sibling such as "_AIP_GEN2" from passing as inside
        /// "_AIP_GEN".
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            string root = Path.GetFullPath(folder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }
    }
}
