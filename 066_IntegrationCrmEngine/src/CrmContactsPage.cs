/*
 * Holds one page of contact search results with the page number and page size it was requested
 * with; the list starts empty and callers fill it.
 */
using System.Collections.Generic;

namespace Integration.Crm.Engine
{


    public class CrmContactsPage
    {
        public List<CrmSearchResult> Contacts { get; }
        public int PageNumber { get; }
        public int PageSize { get; }


        public CrmContactsPage(int page, int pageSize)
        {
            Contacts = new List<CrmSearchResult>();
            PageNumber = page;
            PageSize = pageSize;
        }
    }
}
