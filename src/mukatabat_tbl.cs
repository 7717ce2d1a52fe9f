/*
 * Entity row holding a record's contact, car and price fields as strings, with a nullable date and
 * its related files_tbl rows.
 */
namespace MukatabatApp
{
    using System;
    using System.Collections.Generic;
    
    public class mukatabat_tbl
    {
        public mukatabat_tbl()
        {
            // Starts with an empty set so callers can add files_tbl rows to a new record without a
            // null check.
            this.files_tbl = new HashSet<files_tbl>();
        }
    
        public int id { get; set; }
        public string malekname { get; set; }
        public string malek_phone { get; set; }
        public string sanawya_number { get; set; }
        public string malek_notes { get; set; }
        public string s1_name { get; set; }
        public string s1_phone { get; set; }
        public string s1_id { get; set; }
        public string s1_notes { get; set; }
        public string s2_name { get; set; }
        public string s2_phone { get; set; }
        public string s2_id { get; set; }
        public string s2_notes { get; set; }
        public string car_number { get; set; }
        public string car_name { get; set; }
        public string car_type { get; set; }
        public string car_model { get; set; }
        public string car_color { get; set; }
        public string car_shase { get; set; }
        /// <summary>
        /// Amounts are stored as strings, so any arithmetic between buy_price, recived and remain
        /// needs parsing by the caller.
        /// </summary>
        public string buy_price { get; set; }
        public string recived { get; set; }
        public string remain { get; set; }
        public string notes { get; set; }
        /// <summary>
        /// Nullable, so a record may have no date.
        /// </summary>
        public Nullable<System.DateTime> date { get; set; }
    
        public virtual ICollection<files_tbl> files_tbl { get; set; }
    }
}
