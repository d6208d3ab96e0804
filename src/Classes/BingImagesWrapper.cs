/*
 * Pages through image search results from the Bing XML service. GetImages asks for up to 20
 * results from Offset, and the response callback parses them, advances Offset and Total and raises
 * ResultsReady. m_request, read and written under the lock, marks the one request allowed at a
 * time. A response whose request is no longer m_request, because StopRequestInProgress cleared it,
 * is dropped even if a newer request has started since. Once the end is reached, GetImages raises
 * ResultsReady at once with no images and sends nothing.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Images
{
    /// <summary>
    /// Search images on Bing (API 2.x, xml), one page at a time
    /// </summary>
    public class BingImagesWrapper
    {
        const string c_bingUrl = "http://api.bing.net/xml.aspx";
        const int c_pageSize = 20;
        static readonly XNamespace s_mms = "http://schemas.microsoft.com/LiveSearch/2008/04/XML/multimedia";

        HttpWebRequestWithTimeout m_request;
        object m_dummyLockObject = new object();

        public delegate void ResultsReadyDelegate(SearchResults results);
        public event ResultsReadyDelegate ResultsReady;

        public BingImagesWrapper()
        {
            Keyword = "";
        }

        public BingImagesWrapper(string keyword)
        {
            Keyword = keyword;
        }

        public string Keyword { get; set; }
        public int Offset { get; set; }
        public int Total { get; set; }
        public bool NoMoreResults { get; set; }

        /// <summary>
        /// Ask the next page of results, raise ResultsReady when it is there.
        /// When there is no more results, raise ResultsReady without images.
        /// </summary>
        public void GetImages(bool firstPage)
        {
            if (firstPage)
            {
                Offset = 0;
                NoMoreResults = false;
            }

            if (NoMoreResults)
            {
                RaiseResultsReady(new SearchResults() { Total = Total });
                return;
            }

            // If a request is already running, this call returns with no event; the firstPage
            // reset above has still taken place.
            HttpWebRequestWithTimeout request = new HttpWebRequestWithTimeout();
            lock (m_dummyLockObject)
            {
                // a request is already in progress
                if (m_request != null)
                    return;
                m_request = request;
            }

            // After a first page of 20 images, the next call asks Image.Offset=20 with
            // Image.Count=20; the adult filter setting chooses Strict or Off.
            string url = c_bingUrl
                + "?AppId=" + Uri.EscapeDataString(AppConfig.bingSearchKey ?? "")
                + "&Version=2.2&Market=en-US&Sources=Image"
                + "&Query=" + Uri.EscapeDataString(Keyword)
                + "&Image.Count=" + c_pageSize.ToString()
                + "&Image.Offset=" + Offset.ToString()
                + "&Adult=" + (DataManager.AdultFilter ? "Strict" : "Off");

            request.StartRequest(url,
                delegate(bool success, MemoryStream result)
                {
                    lock (m_dummyLockObject)
                    {
                        if (m_request != request)
                            return;
                        m_request = null;
                    }

                    SearchResults results = success ? ParseResults(result) : null;
                    // An empty page ends paging, while a failed request or unreadable response
                    // (null) leaves NoMoreResults false, so the same Offset is asked again. Either
                    // way, listeners get a result with the last known Total and no images.
                    if (results == null || results.Images.Count == 0)
                    {
                        // a failed page is asked again next time
                        NoMoreResults = results != null;
                        results = new SearchResults() { Total = Total };
                    }
                    else
                    {
                        // With Total 45 and Offset 40, a page of 5 images gives Offset 45 and
                        // NoMoreResults true, so the next call raises an empty result without a
                        // request.
                        Total = results.Total;
                        Offset += results.Images.Count;
                        NoMoreResults = Offset >= Total;
                    }
                    RaiseResultsReady(results);
                });
        }

        public void StopRequestInProgress()
        {
            HttpWebRequestWithTimeout request;
            lock (m_dummyLockObject)
            {
                request = m_request;
                m_request = null;
            }
            if (request != null)
                request.StopRequest();
        }

        SearchResults ParseResults(MemoryStream result)
        {
            try
            {
                // Only the first Image element is read. No such element gives an empty result,
                // which ends paging. A parse error, or a missing Total or FileSize that cannot be
                // cast to int, throws and gives null, which the caller treats as a failure.
                XElement image = XDocument.Load(result).Descendants(s_mms + "Image").FirstOrDefault();
                SearchResults results = new SearchResults();
                if (image == null)
                    return results;

                results.Total = (int)image.Element(s_mms + "Total");
                foreach (XElement imageResult in image.Descendants(s_mms + "ImageResult"))
                {
                    results.Images.Add(new Image()
                    {
                        Keyword = Keyword,
                        Url = (string)imageResult.Element(s_mms + "MediaUrl"),
                        PageUrl = (string)imageResult.Element(s_mms + "Url"),
                        Size = (int)imageResult.Element(s_mms + "FileSize")
                    });
                }
                return results;
            }
            catch
            {
                return null;
            }
        }

        void RaiseResultsReady(SearchResults results)
        {
            if (ResultsReady != null)
            {
                ResultsReady(results);
            }
        }
    }
}
