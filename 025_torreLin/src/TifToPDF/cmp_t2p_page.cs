/*
 * Orders T2P_PAGE entries by page_number and then by page_directory, both ascending. For example,
 * page 1 in directory 3 sorts before page 2 in directory 0.
 */
using System;
using System.Collections;

namespace _torreLin.TifToPDF
{
    public sealed class cmp_t2p_page : IComparer
    {
        int IComparer.Compare(Object x, Object y)
        {
            T2P_PAGE page_x = x as T2P_PAGE;
            T2P_PAGE page_y = y as T2P_PAGE;
            int diff = page_x.page_number - page_y.page_number;
            if (diff == 0)
            {
                diff = page_x.page_directory - page_y.page_directory;
            }
            return diff;
        } // Compare
    }
}
