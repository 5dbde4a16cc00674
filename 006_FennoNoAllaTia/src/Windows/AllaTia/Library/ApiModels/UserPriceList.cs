/*
 * Price list data for a user: a list of counter prices and a version number.
 */
using System.Collections.Generic;

namespace FennoNo.AllaTia.Windows.AllaTia.Library.ApiModels
{
    public class UserPriceList
    {
        public List<double> counterPrice { get; set; }
        public int version { get; set; }
    }
}
