/*
 * Crawls pages breadth-first from the supplied sub-page queue, fetching each as baseURL plus its
 * relative URL and parsing it with HtmlAgilityPack. Anchors whose href contains ".pdf" become
 * pdfLinks in the returned queue. Hrefs containing "NavWalk.aspx" are queued for crawling, but
 * only from pages whose own URL is non-empty. A visited list skips repeats, and the
 * BackgroundWorker is checked for cancellation before each page.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Text;
using HtmlAgilityPack;

namespace FetchAIP
{
    // downloads the pages and traverses the HTML collecting the PDF links
    class Crawl
    {
        public Queue<pdfLinks> CrawlAIP(BackgroundWorker bwCrawler, string baseURL, Queue<subPages> subpages)
        {
            // Visited URLs, so a page reached by several links or a cycle is fetched once.
            List<string> crawledURL = new List<string>();
            
            // get main AIP HTML
            var queue = new Queue<subPages>(subpages);
            var caipAipQueue = new Queue<pdfLinks>();

            int i = 0;
            while (!bwCrawler.CancellationPending)
            {
                if (queue.Count <= 0) { break; }
                    
                var current = queue.Dequeue();
                if (crawledURL.Contains(current.PageURL)) { continue; }
                crawledURL.Add(current.PageURL);

                byte[] newAIPpage;

                using (var client = new WebClient())
                {
                    newAIPpage = client.DownloadData(baseURL + current.PageURL);
                }

                // ASCII decoding turns any non-ASCII byte into '?', so accented link text arrives
                // altered.
                var newPage = Encoding.ASCII.GetString(newAIPpage);

                var doc = new HtmlDocument();

                doc.LoadHtml(newPage);

                // SelectNodes returns null rather than an empty collection when the page has no
                // links, so an empty collection stands in for it.
                HtmlNodeCollection newDocCol = doc.DocumentNode.SelectNodes("//a[@href]") ?? new HtmlNodeCollection(doc.DocumentNode);

                foreach (HtmlNode item in newDocCol)
                {
                    // The match is case-sensitive, so ".PDF" links are not collected.
                    if (item.Attributes["href"].Value.Contains(".pdf"))
                    {
                        // The FileURL is trimmed, and the encoded CR LF entity is removed so it
                        // can be appended to a base URL.
                        caipAipQueue.Enqueue(new pdfLinks
                        {
                            FileName = item.InnerText,
                            FileURL = item.Attributes["href"].Value.Trim().Replace("&#xD;&#xA;", string.Empty)
                        });
                    }

                    // dont want to grab nested subpages
                    if (current.PageURL != "" && item.Attributes["href"].Value.Contains("NavWalk.aspx"))
                    {
                        // Unescaping "&amp;" keeps the query string valid when the URL is later
                        // appended to baseURL.
                        queue.Enqueue(new subPages
                        {
                            PageName = item.InnerText,
                            PageURL = item.Attributes["href"].Value.Replace("&amp;", "&")
                        });
                    }
                }
                
                i++;
                
                // Progress is a running page count, not a percentage, so the third page reports 3.
                bwCrawler.ReportProgress(i);
            }

            // After cancellation this still returns the links found so far.
            return caipAipQueue;
        }
    }
}
