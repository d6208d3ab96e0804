/*
 * Keeps a list of pictures with its count and total size. The size adds each picture's Size as a
 * long, so the total can go past the range of int.
 */
using System.Collections.Generic;
using System.Linq;

namespace Images
{
    public class ImagesSet
    {
        public ImagesSet()
        {
            Images = new List<Image>();
        }

        public List<Image> Images { get; set; }

        public int ImagesCount
        {
            get { return Images.Count; }
        }

        /// <summary>
        /// Bytes of the pictures of the set
        /// </summary>
        public long SetSizeOnDisk
        {
            get { return Images.Sum(i => (long)i.Size); }
        }
    }
}
