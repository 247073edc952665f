using System;

namespace Quatezo.Net
{
    /// <summary>
    /// Carries the banner the server sends before authentication completes.
    /// </summary>
    public class BannerEventArgs : EventArgs
    {
        private readonly string _banner;
        private readonly string _language;

        internal BannerEventArgs(string banner, string language)
        {
            _banner = banner;
            _language = language;
        }

        /// <summary>
        /// Gets the banner text.
        /// </summary>
        public string Banner
        {
            get { return _banner; }
        }

        /// <summary>
        /// Gets the language tag of the banner.
        /// </summary>
        public string Language
        {
            get { return _language; }
        }
    }
}
