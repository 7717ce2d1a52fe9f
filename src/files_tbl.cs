/*
 * Entity Framework row of byte-array columns that belongs to one mukatabat_tbl record.
 */
namespace MukatabatApp
{
    public class files_tbl
    {
        public int id { get; set; }
        public int mukataba_id { get; set; }
        public byte[] cardid { get; set; }
        public byte[] sakanid { get; set; }
        public byte[] m1 { get; set; }
        public byte[] m2 { get; set; }
        public byte[] m3 { get; set; }
        public byte[] m4 { get; set; }
    
        /// <summary>
        /// Virtual, so Entity Framework proxies can load the parent record on first access.
        /// </summary>
        public virtual mukatabat_tbl mukatabat_tbl { get; set; }
    }
}
