/*
 * Runs the crawl, download and combined jobs against a site served locally by a Python script, and
 * checks both the links found and the files written. SiteFixture starts the server once for the
 * test class and points the process-wide default web proxy at it, so requests to the real base URL
 * reach the local server. Each test gets its own worker and an empty temporary output folder,
 * which is deleted afterwards. AssertTree compares the written folder tree and file bytes with the
 * site's files.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace FetchAIP.Tests
{
    // starts the stand-in for the AIP web site in stubs/ and routes every WebClient through it
    public class SiteFixture : IDisposable
    {
        /// <summary>
        /// Goes four levels up from the test binary folder to reach stubs/site.
        /// </summary>
        public static readonly string Site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/site"));
        readonly Process server;

        public SiteFixture()
        {
            // ReadLine at the next step blocks until the script prints its first line, and that
            // line is parsed as the proxy port.
            server = Process.Start(new ProcessStartInfo("python3", "../aip_site.py 0 .")
            {
                WorkingDirectory = Site,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Every later WebRequest or WebClient in the test process uses this proxy.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", int.Parse(server.StandardOutput.ReadLine()));
        }

        public void Dispose()
        {
            // The server is killed when the class's tests finish.
            server.Kill();
        }
    }

    public class JobTests : IClassFixture<SiteFixture>, IDisposable
    {
        const string baseURL = "http://www.aip.net.nz/";

        // the site's links in discovery order: sections first, then the aerodrome pages
        static readonly string[] links =
        {
            "pdf/GEN_1.pdf", "pdf/ENR_1.pdf", "pdf/AD_1.pdf", "pdf/LEGEND.pdf", "pdf/supplements/SUP_001.pdf",
            "pdf/NZAA_51.1.pdf", "pdf/NZWN_51.1.pdf", "pdf/LEGEND.pdf"
        };

        /// <summary>
        /// Built for each test instance, so a job that consumes the queue cannot affect another
        /// test. The "CHARTS" page gets PageName "CHARTS" here, not "Charts" as in MainForm.
        /// </summary>
        readonly Queue<subPages> startPages = new Queue<subPages>(new[] { "GEN", "ENR", "AD", "CHARTS", "SUPPS" }
            .Select(s => new subPages { PageName = s, PageURL = "NavWalk.aspx?section=" + s }));
        readonly BackgroundWorker worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
        readonly string output = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public JobTests()
        {
            Directory.CreateDirectory(output);
        }

        public void Dispose()
        {
            // Recursive delete removes the section subfolders the jobs created.
            Directory.Delete(output, true);
        }

        // each PDF of the site, in the folder its prefix picks, holds the bytes the site served
        void AssertTree(string adFolder)
        {
            // The AD folder is passed in because Download writes to "_AIP_AD1" while
            // CrawlDownloadSave writes to "_AIP_AD".
            var expected = new[] { "_AIP_GEN/GEN_1.pdf", "_AIP_ENR/ENR_1.pdf", adFolder + "/AD_1.pdf", "_AIP_UNKNOWN/LEGEND.pdf",
                "_AIP_SUP/SUP_001.pdf", "NZAA/NZAA_51.1.pdf", "NZWN/NZWN_51.1.pdf" };
            // Strips the output path and its separator, then sorts both sides so the order of
            // enumeration does not matter.
            Assert.Equal(expected.OrderBy(f => f), Directory.GetFiles(output, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(output.Length + 1)).OrderBy(f => f));
            // Distinct drops the second LEGEND entry, turning 8 links into 7 files in the same
            // order as expected.
            var served = links.Distinct().Select(l => File.ReadAllBytes(Path.Combine(SiteFixture.Site, l)));
            Assert.Equal(served, expected.Select(f => File.ReadAllBytes(Path.Combine(output, f))));
        }

        [Fact]
        public void CrawlReturnsEveryPdfLinkInDiscoveryOrder()
        {
            var found = new Crawl().CrawlAIP(worker, baseURL, startPages);

            // The crawl keeps duplicates: LEGEND.pdf appears twice in the expected 8 links.
            Assert.Equal(links, found.Select(l => l.FileURL));
            Assert.Equal("GEN 1", found.Peek().FileName);
        }

        [Fact]
        public void DownloadWritesEachPdfIntoItsSectionFolder()
        {
            var found = new Crawl().CrawlAIP(worker, baseURL, startPages);

            // The returned count is 8, covering the duplicate link, even though only 7 files
            // exist.
            Assert.Equal(links.Length, new Download().DownloadAIP(worker, baseURL, found, output));
            AssertTree("_AIP_AD1");
        }

        [Fact]
        public void CrawlDownloadSaveWritesTheSameTreeInOnePass()
        {
            Assert.Equal(links.Length, new DownloadAIP().CrawlDownloadSave(worker, startPages, output));
            AssertTree("_AIP_AD");
        }

        [Fact]
        public void CancelStopsEveryJobBeforeItsWork()
        {
            var found = new Crawl().CrawlAIP(worker, baseURL, startPages);
            // On an idle worker, CancelAsync only sets CancellationPending, and the flag stays set
            // for all three jobs below.
            worker.CancelAsync();

            Assert.Empty(new Crawl().CrawlAIP(worker, baseURL, startPages));
            // The download still returns 8 here, yet the check below expects nothing written.
            Assert.Equal(links.Length, new Download().DownloadAIP(worker, baseURL, found, output));
            Assert.Equal(0, new DownloadAIP().CrawlDownloadSave(worker, startPages, output));
            Assert.Empty(Directory.GetFileSystemEntries(output));
        }

        [Fact]
        public void DownloadRefusesALinkThatLeavesItsSectionFolder()
        {
            // The ".." segments would lead out of the GEN folder.
            var escaping = new Queue<pdfLinks>(new[] { new pdfLinks { FileName = "GEN 1", FileURL = "pdf/GEN/../../pdf/GEN_1.pdf" } });

            // The link is counted as processed, but no file may be written anywhere under the
            // output folder.
            Assert.Equal(1, new Download().DownloadAIP(worker, baseURL, escaping, output));
            Assert.Empty(Directory.GetFiles(output, "*", SearchOption.AllDirectories));
        }
    }
}
