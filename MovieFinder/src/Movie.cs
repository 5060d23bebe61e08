using System;
using System.Web;

namespace MovieFinder
{
    /// <summary>
    /// Movie object instance.
    /// </summary>
    public class Movie
    {
        /// <summary>
        /// Plain data holder. The extractors set only MovieUrl, Name and Description.
        /// </summary>
        private string imageUrl;
        private string movieUrl;

        private string name;
        private string description;

        private int progress = 0;
        private string targetFilePath;

        private string size;

        public string Size
        {
            get { return size; }
            set { size = value; }
        }

        public string TargetFilePath
        {
            get { return targetFilePath; }
            set { targetFilePath = value; }
        }

        /// <summary>
        /// Defaults to 0.
        /// </summary>
        public int Progress
        {
            get { return progress; }
            set { progress = value; }
        }

        /// <summary>
        /// Gets or sets the name of the movie.
        /// </summary>
        /// <value></value>
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        /// <summary>
        /// Gets or sets the description of the movie.
        /// </summary>
        /// <value></value>
        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// Gets or sets the movie URL.
        /// </summary>
        /// <value></value>
        public string MovieUrl
        {
            get
            {
                return movieUrl;
            }
            set
            {
                movieUrl = value;
            }
        }

        /// <summary>
        /// Gets or sets an image URL.
        /// </summary>
        /// <value></value>
        public string ImageUrl
        {
            get
            {
                return imageUrl;
            }
            set
            {
                imageUrl = value;
            }
        }

        /// <summary>
        /// Can return null when Name was never set.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
