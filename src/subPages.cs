namespace FetchAIP
{
    // a navigation page to crawl
    class subPages
    {
        public string PageName { get; set; }
        public string PageURL { get; set; }
    }
}
