/*
 * Builds a window that runs three background jobs against the AIP site: a crawl that lists PDF
 * links, a download of those links into a chosen folder, and a combined crawl-and-save. A
 * successful crawl stores its links in crawledLinks and shows them in the list view. The Download
 * button is enabled only once a crawl has returned at least one link, so the download job works
 * from a finished crawl. One Cancel button signals every running worker, and the progress and
 * completion handlers update the label and progress bar on the UI thread.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace FetchAIP
{
    // the main window: crawls the AIP pages, downloads the PDFs, or both in one pass
    class MainForm : Form
    {
        /// <summary>
        /// Passed to the crawl and to the download job; CrawlDownloadSave is not given this value.
        /// </summary>
        const string baseURL = "http://www.aip.net.nz/";

        // the AIP's section pages, where every crawl starts
        static readonly Queue<subPages> startPages = new Queue<subPages>(new[]
        {
            new subPages { PageName = "GEN", PageURL = "NavWalk.aspx?section=GEN" },
            new subPages { PageName = "ENR", PageURL = "NavWalk.aspx?section=ENR" },
            new subPages { PageName = "AD", PageURL = "NavWalk.aspx?section=AD" },
            new subPages { PageName = "Charts", PageURL = "NavWalk.aspx?section=CHARTS" },
            new subPages { PageName = "Supplements", PageURL = "NavWalk.aspx?section=SUPPS" }
        });

        /// <summary>
        /// Each job has its own worker, so the IsBusy checks only block a second run of the same
        /// job. The crawl and the combined job both receive the same static startPages queue
        /// instance.
        /// </summary>
        readonly BackgroundWorker bwCrawler = NewWorker();
        readonly BackgroundWorker bwDownloader = NewWorker();
        readonly BackgroundWorker bw = NewWorker();

        readonly TextBox txtFolder = new TextBox { Width = 300 };
        readonly Button btnDownload = new Button { Text = "Download", AutoSize = true, Enabled = false };
        readonly ProgressBar progressBar = new ProgressBar { Dock = DockStyle.Top };
        readonly Label lblStatus = new Label { Dock = DockStyle.Bottom };
        readonly ListView lvLinks = new ListView { Dock = DockStyle.Fill, View = View.Details };

        /// <summary>
        /// Null until a crawl completes without error, and replaced by each later successful crawl.
        /// </summary>
        Queue<pdfLinks> crawledLinks;

        public MainForm()
        {
            Text = "Fetch AIP";
            Width = 800;
            Height = 500;

            lvLinks.Columns.Add("FileName", 300);
            lvLinks.Columns.Add("FileURL", 450);

            var btnBrowse = new Button { Text = "Browse...", AutoSize = true };
            var btnCrawl = new Button { Text = "Crawl", AutoSize = true };
            var btnCrawlDownload = new Button { Text = "Crawl and download", AutoSize = true };
            var btnCancel = new Button { Text = "Cancel", AutoSize = true };
            var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            bar.Controls.AddRange(new Control[] { new Label { Text = "Output folder:", AutoSize = true }, txtFolder, btnBrowse, btnCrawl, btnDownload, btnCrawlDownload, btnCancel });
            Controls.AddRange(new Control[] { lvLinks, progressBar, bar, lblStatus });

            btnBrowse.Click += (s, e) =>
            {
                using (var dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog() == DialogResult.OK) { txtFolder.Text = dialog.SelectedPath; }
                }
            };
            // The crawl needs no output folder, so it skips Start. Calling RunWorkerAsync on a
            // busy worker throws InvalidOperationException, which is why IsBusy is checked first.
            btnCrawl.Click += (s, e) => { if (!bwCrawler.IsBusy) { bwCrawler.RunWorkerAsync(); } };
            btnDownload.Click += (s, e) => Start(bwDownloader);
            btnCrawlDownload.Click += (s, e) => Start(bw);
            btnCancel.Click += (s, e) =>
            {
                // CancelAsync only sets CancellationPending, so each job must check that flag
                // itself. The completion handlers still run after a cancel.
                foreach (var worker in new[] { bwCrawler, bwDownloader, bw })
                {
                    if (worker.IsBusy) { worker.CancelAsync(); }
                }
            };

            // The returned queue travels through e.Result to the RunWorkerCompleted handler below.
            bwCrawler.DoWork += (s, e) => e.Result = new Crawl().CrawlAIP(bwCrawler, baseURL, startPages);
            // the crawl reports the count of pages crawled, not a percentage
            bwCrawler.ProgressChanged += (s, e) => lblStatus.Text = e.ProgressPercentage + " pages crawled";
            bwCrawler.RunWorkerCompleted += (s, e) =>
            {
                // On error, crawledLinks and the list are left unchanged, so the links from an
                // earlier crawl can still be downloaded. Reading e.Result after an error would
                // rethrow the error.
                if (e.Error != null) { lblStatus.Text = e.Error.Message; return; }
                crawledLinks = (Queue<pdfLinks>)e.Result;
                lvLinks.Items.Clear();
                foreach (var link in crawledLinks)
                {
                    lvLinks.Items.Add(new ListViewItem(new[] { link.FileName, link.FileURL }));
                }
                // A crawl that finds nothing disables Download again, even if an earlier crawl had
                // enabled it.
                btnDownload.Enabled = crawledLinks.Count > 0;
            };

            // e.Argument is the folder text that Start passes to RunWorkerAsync.
            bwDownloader.DoWork += (s, e) => e.Result = new Download().DownloadAIP(bwDownloader, baseURL, crawledLinks, (string)e.Argument);
            bw.DoWork += (s, e) => e.Result = new DownloadAIP().CrawlDownloadSave(bw, startPages, (string)e.Argument);
            foreach (var worker in new[] { bwDownloader, bw })
            {
                // The jobs must report values from 0 to 100, the bar's default range, because
                // ProgressBar.Value throws outside that range.
                worker.ProgressChanged += (s, e) => progressBar.Value = e.ProgressPercentage;
                // The completion text shows whatever count the job returned.
                worker.RunWorkerCompleted += (s, e) => lblStatus.Text = e.Error != null ? e.Error.Message : e.Result + " PDF links processed";
            }
        }

        /// <summary>
        /// Both flags are required: ReportProgress throws without WorkerReportsProgress, and
        /// CancelAsync throws without WorkerSupportsCancellation.
        /// </summary>
        static BackgroundWorker NewWorker()
        {
            return new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
        }

        // runs a download job into the typed folder, or asks for one
        void Start(BackgroundWorker worker)
        {
            // Only empty text is rejected. Whitespace or a path that does not exist is passed on
            // to the job unchanged.
            if (txtFolder.Text == "") { lblStatus.Text = "Choose an output folder first."; return; }
            if (!worker.IsBusy) { worker.RunWorkerAsync(txtFolder.Text); }
        }
    }
}
