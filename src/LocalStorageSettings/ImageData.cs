using System;

namespace QuareFen.Configuration.LocalStorageSettings
{
    /// <summary>
    /// Represents the image data stored in the KeyValue
    /// </summary>
    public class ImageData
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ImageData"/> class.
        /// </summary>
        /// <param name="account">The account.</param>
        /// <param name="uri">The URI.</param>
        /// <param name="data">The data.</param>
        /// <param name="lastModifiedDate">The last modified date.</param>
        /// <exception cref="ArgumentNullException">account</exception>
        /// <exception cref="ArgumentNullException">uri</exception>
        /// <exception cref="ArgumentNullException">data</exception>
        public ImageData(string account, string uri, byte[] data, DateTime lastModifiedDate)
        {
            // Null checks run only here. The public setters accept any value, so null can still be
            // assigned after construction.
            Account = account ?? throw new ArgumentNullException(nameof(account));
            Uri = uri ?? throw new ArgumentNullException(nameof(uri));
            // The array is kept by reference, so later changes by the caller show through in Data.
            Data = data ?? throw new ArgumentNullException(nameof(data));
            // Kept as passed, with no check or conversion of its Kind.
            LastModifiedDate = lastModifiedDate;
        }

        /// <summary>
        /// Gets the account.
        /// </summary>
        /// <value>
        /// The account.
        /// </value>
        public string Account { get; set; }

        /// <summary>
        /// Gets the URI.
        /// </summary>
        /// <value>
        /// The URI.
        /// </value>
        public string Uri { get; set; }

        /// <summary>
        /// Gets the data.
        /// </summary>
        /// <value>
        /// The data.
        /// </value>
        public byte[] Data { get; set; }

        /// <summary>
        /// Gets the last modified date.
        /// </summary>
        /// <value>
        /// The last modified date.
        /// </value>
        public DateTime LastModifiedDate { get; set; }
    }
}
