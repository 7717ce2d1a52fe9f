/*
 * Row type for a settings table, holding a printer name, two password fields, a phone value and an
 * optional copy count; by Entity Framework convention Id is its key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity.Spatial;

namespace MukatabatApp
{
    public partial class settings_tbl
    {
        public int Id { get; set; }
        public string printer { get; set; }
        public string setpass { get; set; }
        public string delpass { get; set; }
        public string phone { get; set; }
        public Nullable<int> copies { get; set; }
    }
}
