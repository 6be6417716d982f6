namespace FetchAIP
{
    // a PDF link found on a navigation page
    class pdfLinks
    {
        public string FileName { get; set; }
        public string FileURL { get; set; }
    }
}
