using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Text;
using HtmlAgilityPack;

namespace FetchAIP
{
    /// <summary>
    /// Crawls and downloads in one pass against the fixed site root rather than a caller-supplied
    /// base URL.
    /// </summary>
    class DownloadAIP
    {
        public DownloadAIP()
        {

        }

        /// <summary>
        /// using this crawl, load the pages, then download the pdfs. 
        /// Currently runs on a backgroundworker. 
        /// </summary>
        public int CrawlDownloadSave(BackgroundWorker bw, Queue<subPages> baseSubPages, string outputPath)
        {
            // The idea is to dequeue each time. 
            // This should prevent looping forever? 
            var queue = new Queue<subPages>(baseSubPages);
            // Collects links in a list, so the same PDF linked from several pages is downloaded
            // and written again each time.
            var caipAipList = new List<pdfLinks>();
            List<string> crawledCAIPURL = new List<string>();

            var processed = 0;
            // Starts at 1 so the outer loop runs at least once; after the first pass count holds
            // the link total.
            var count = 1;
            // Cancellation is only checked between passes, so a running crawl and download always
            // finish first. Once processed reaches count the loop ends; if no links are found
            // count becomes 0 and it ends too.
            while (!bw.CancellationPending && processed < count)
            {
                // move on crawling and queueing until done.
                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    // Quick and dirty. Was getting errors and didnt know why.
                    if (crawledCAIPURL.Contains(current.PageURL)) { continue; }
                    crawledCAIPURL.Add(current.PageURL);

                    byte[] caipPage;

                    using (var client = new WebClient())
                    {
                        // Page URLs from the site are relative, hence the fixed root prefix.
                        caipPage = client.DownloadData("http://www.aip.net.nz/" + current.PageURL);
                    }

                    var caipString = Encoding.ASCII.GetString(caipPage);

                    var caipHtmlDoc = new HtmlDocument();
                    caipHtmlDoc.LoadHtml(caipString);

                    // SelectNodes gives null when a page has no links, so an empty collection stands in.
                    HtmlNodeCollection caipHtmlCol = caipHtmlDoc.DocumentNode.SelectNodes("//a[@href]") ?? new HtmlNodeCollection(caipHtmlDoc.DocumentNode);

                    foreach (HtmlNode item in caipHtmlCol)
                    {
                        if (item.Attributes["href"].Value.Contains(".pdf"))
                        {
                            caipAipList.Add(new pdfLinks
                            {
                                FileName = item.InnerText,
                                FileURL = item.Attributes["href"].Value.Trim().Replace("&#xD;&#xA;", string.Empty)
                            });
                        }

                        // dont want to grab nested subpages
                        if (current.PageURL != "" && item.Attributes["href"].Value.Contains("NavWalk.aspx"))
                        {
                            queue.Enqueue(new subPages
                            {
                                PageName = item.InnerText,
                                PageURL = item.Attributes["href"].Value.Replace("&amp;", "&")
                            });
                            
                        }
                    }
                }

                // Reset each pass so progress is computed against this pass's link count.
                count = caipAipList.Count;
                // looping through the array and downloading. 
                foreach (var item in caipAipList)
                {
                    byte[] downloadedData;

                    using (var client = new WebClient())
                    {
                        downloadedData = client.DownloadData("http://www.aip.net.nz/" + item.FileURL);
                    }
                    
                    int indexOfSlash = item.FileURL.IndexOf("/") + 1;

                    // awesome conditional for creating folder names. 
                    string folderName = 
                        item.FileURL.StartsWith("pdf/NZ")
                        ? item.FileURL.Substring(indexOfSlash, 4)
                        : item.FileURL.StartsWith("pdf/GEN")
                            ? "_AIP_GEN"
                            : item.FileURL.StartsWith("pdf/ENR")
                                ? "_AIP_ENR"
                                : item.FileURL.StartsWith("pdf/AD")
                                    ? "_AIP_AD"
                                    : item.FileURL.StartsWith("pdf/sup")
                                        ? "_AIP_SUP"
                                        : "_AIP_UNKNOWN";

                    if (!Directory.Exists(outputPath + @"\" + folderName))
                    {
                        Directory.CreateDirectory(outputPath + @"\" + folderName);
                    }

                    string filePath;
                    if (item.FileURL.Contains("supplements"))
                    {
                        filePath = outputPath + @"\" + folderName + @"\" + item.FileURL.Replace(@"pdf/supplements/", string.Empty);
                    }
                    else
                    {
                        filePath = outputPath + @"\" + folderName + @"\" + item.FileURL.Replace(@"pdf/", string.Empty);
                    }

                    // Writes only when the target stays within the section folder.
                    if (IsInsideFolder(outputPath + @"\" + folderName, filePath))
                    {
                        File.WriteAllBytes(filePath, downloadedData);
                    }

                    processed++;
                    // Percentage over all links, e.g. 5 of 20 gives 25.
                    bw.ReportProgress((int)((double)processed / count * 100));
                }
            }
            
            // Number of PDFs processed, including any not written because they resolved outside
            // their folder.
            return processed;
        }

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
