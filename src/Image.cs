/*
 * Downloads images into an isolated-storage cache with at most 10 downloads running at once, and
 * adds each cached image to the image set of its Data object. EnqueueImage sends an image whose
 * file is already cached straight to AddImage; otherwise it queues the image and starts
 * EnsureNextImageInCache. Each download's callback writes the file on the UI dispatcher, frees its
 * slot, raises NoMoreImageInQueue when the queue is empty, and starts the next download. One
 * static lock guards the queue, the running count, the request list and additions to the set.
 * NewSearch clears the queue, stops the running requests and resets the count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.ComponentModel;
using System.IO.IsolatedStorage;
using System.IO;
using System.Xml.Serialization;

namespace Images
{
    public class Image : INotifyPropertyChanged
    {
        String m_keyword = "";
        /// <summary>
        /// Set only by EnqueueImage; AddImage and ComputeCachedFileName read it, so an image must
        /// go through EnqueueImage before either of them runs.
        /// </summary>
        Data m_data;
        int m_indexInSet;
        String m_url = "";
        String m_pageUrl = "";
        String m_cachedPath = "";
        int m_size;

        public Image() 
        {
        }

        public String Keyword
        {
            get { return m_keyword; }
            set { m_keyword = value; }
        }

        public int IndexInSet
        {
            get { return m_indexInSet; }
            set { m_indexInSet = value; }
        }

        public String Url
        {
            get { return m_url; }
            set { m_url = value; }
        }

        public String PageUrl
        {
            get { return m_pageUrl; }
            set { m_pageUrl = value; }
        }

        public String CachedPath
        {
            get { return m_cachedPath; }
            set 
            { 
                m_cachedPath = value;
                RaisePropertyChanged("CachedPath");
            }
        }

        /// <summary>
        /// Computed from the favorites set rather than stored, so it is left out of XML
        /// serialization; matching is by Url, so a different Image object with the same Url also
        /// counts as a favorite.
        /// </summary>
        [XmlIgnore]
        public bool IsFavorite
        {
            get
            {
                return DataManager.FavoriteImagesSet.Images.Any(i => i.Url == m_url);
            }
            set
            {
                // True adds this instance only if no favorite has the same Url; false removes
                // every favorite with that Url.
                if (value)
                {
                    if (!DataManager.FavoriteImagesSet.Images.Any(i => i.Url == m_url))
                    {
                        DataManager.FavoriteImagesSet.Images.Add(this);
                    }
                }
                else
                {
                    DataManager.FavoriteImagesSet.Images.RemoveAll(i => i.Url == m_url);
                }
                // Raised on every set, even when the favorites set did not change.
                RaisePropertyChanged("IsFavorite");
            }
        }

        public int Size
        {
            get { return m_size; }
            set { m_size = value; }
        }


        // propertyChange
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion

        /// <summary>
        /// Number of downloads started whose completion callback has not yet run;
        /// EnsureNextImageInCache caps it at 10.
        /// </summary>
        private static int m_NbProcessingImages = 0;

        #region static
        static object m_dummyLockObject = new object();
        static private List<HttpWebRequestWithTimeout> m_inProgressRequest = new List<HttpWebRequestWithTimeout>();

        #region Public members
        /// <summary>
        /// True while any image is still queued or any download is still running.
        /// </summary>
        public static bool AreImagesInProgress 
        {
            get
            {
                return DataManager.ImagesQueue.Count > 0 || m_NbProcessingImages > 0;
            }
        }

        public delegate void NewImageAvailableDelegate(Image image);
        static public event NewImageAvailableDelegate NewImageAvailable;

        public delegate void NoMoreImageInQueueDelegate();
        static public event NoMoreImageInQueueDelegate NoMoreImageInQueue;

        #endregion
        #region static methods

        /// <summary>
        /// Drops stale images whose keyword is no longer the current keyword, and images whose Url
        /// is already in the set. Index is one more than ImagesCount, so with a count of 3 the new
        /// image gets index 4.
        /// </summary>
        static private void AddImage(Image image)
        {
            lock (m_dummyLockObject)
            {
                if (image.m_data.CurrentKeyword != image.Keyword || image.m_data.ImagesSet.Images.Any(i => i.Url == image.Url))
                {
                    return;
                }

                image.IndexInSet = image.m_data.ImagesSet.ImagesCount + 1;            
                image.m_data.ImagesSet.Images.Add(image);

                // Records the url-to-file mapping so ComputeCachedFileName reuses this file name
                // the next time the same url is enqueued.
                if(image.m_data.CachedImagesList.ContainsKey(image.m_url))
                {
                    image.m_data.CachedImagesList[image.m_url] = image.m_cachedPath;
                }else{
                    image.m_data.CachedImagesList.Add(image.m_url, image.m_cachedPath);
                }
            }

            // Raised after the lock is released, so handlers do not run while holding it.
            if (NewImageAvailable != null)
            {
                NewImageAvailable(image);
            }
        }

        static public void EnqueueImage(Image image, Data data)
        {
            image.m_data = data;

            // The name comes from CachedImagesList when the url is known; otherwise it is a new
            // GUID name. The folder prefix is added only when the name lacks it.
            string cachedPictureUrl = ComputeCachedFileName(image);
            if (!cachedPictureUrl.Contains("CachedPictures"))
            {
                cachedPictureUrl = "CachedPictures\\" + cachedPictureUrl;
            }
            bool fileExists = false;

            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                EnsurePicturesFolder(isoStore);
                fileExists = isoStore.FileExists(cachedPictureUrl);
            }

            if (fileExists)
            {
                image.CachedPath = cachedPictureUrl;

                AddImage(image);
            }
            else
            {
                lock (m_dummyLockObject)
                {
                    // Queue lookup compares by reference, so the same instance is not queued
                    // twice, but two Image objects with the same Url can both be queued.
                    if (!DataManager.ImagesQueue.Contains(image))
                    {
                        DataManager.ImagesQueue.Enqueue(image);
                    }

                    // With 10 downloads running, nothing starts here; a completion callback will
                    // later dequeue this image.
                    if (m_NbProcessingImages < 10)
                    {
                        EnsureNextImageInCache();
                    }
                }
            }   
        }

        static private Image DequeueImage()
        {
            Image image;
            lock (m_dummyLockObject)
            {
                if (DataManager.ImagesQueue.Count > 0)
                {
                    image = DataManager.ImagesQueue.Dequeue();
                }
                else
                {
                    image = null;
                }
            }

            return image;
        }


        static public void NewSearch()
        {
            lock (m_dummyLockObject)
            {
                DataManager.ImagesQueue.Clear();
                StopAllRequest();
                m_NbProcessingImages = 0;
            }
        }

        static private void StopAllRequest()
        {
            foreach (HttpWebRequestWithTimeout request in m_inProgressRequest)
            {
                request.StopRequest();
            }

            m_inProgressRequest.Clear();
        }

        static private String ComputeCachedFileName(Image image)
        {
            if (image.m_data.CachedImagesList.ContainsKey(image.m_url))
            {
                return image.m_data.CachedImagesList[image.m_url];
            }

            string extension = GetExtension(image.m_url);

            if (extension.Length < 6 && !extension.Contains("/"))
            {
                return Guid.NewGuid().ToString() + "_" + image.IndexInSet.ToString() + extension;
            }
            else
            {
                return Guid.NewGuid().ToString() + "_" + image.IndexInSet.ToString() + ".jpg";
            }
        }

        /// <summary>
        /// Takes the text from the last period onward and lowercases it, or "" when there is no
        /// period. For example, "Photo.JPG" gives ".jpg".
        /// </summary>
        public static string GetExtension(string path)
        {
            int periodIndex = path.LastIndexOf('.');
            string extension = periodIndex < 0 ? "" : path.Substring(periodIndex);

            return extension.ToLower();
        }

        static private void EnsureNextImageInCache()
        {
            Image image = null;
            
            lock (m_dummyLockObject)
            {
                // The check and the increment below happen under one lock, so concurrent callers
                // cannot push the count past 10.
                if (m_NbProcessingImages >= 10)
                {
                    return;
                }

                image = DequeueImage();
                if (image == null)
                {
                    return;
                }
            
                m_NbProcessingImages++;
            }

            try
            {
                String cachedPictureUrl = ComputeCachedFileName(image);

                if (!cachedPictureUrl.Contains("CachedPictures"))
                { 
                    cachedPictureUrl = "CachedPictures\\" + cachedPictureUrl;
                }

                HttpWebRequestWithTimeout req = new HttpWebRequestWithTimeout();
                lock (m_dummyLockObject)
                {
                    // Registered so that StopAllRequest can stop it when a new search starts.
                    m_inProgressRequest.Add(req);
                }
                req.StartRequest(image.m_url,
                    delegate(bool success, MemoryStream result)
                    {
                        // A download is kept only when it succeeded and its length equals the
                        // expected Size. Otherwise nothing is written and the image is not added,
                        // but its slot is still freed below.
                        if (success && result != null && result.Length == image.Size)
                        {
                            //add image to page
                            Deployment.Current.Dispatcher.BeginInvoke(delegate()
                                {
                                    // Any exception while writing or adding is swallowed, so that
                                    // image simply never appears.
                                    try
                                    {
                                        using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                                        {
                                            using (IsolatedStorageFileStream outFile = isoStore.CreateFile(cachedPictureUrl))
                                            {
                                                Int32 Length = 1024;
                                                Byte[] buffer = new Byte[Length];
                                                Int32 bytesRead = 0;

                                                // Copies in 1024-byte chunks until Read returns 0.
                                                do
                                                {
                                                    bytesRead = result.Read(buffer, 0, Length);
                                                    if (bytesRead > 0)
                                                    {
                                                        outFile.Write(buffer, 0, bytesRead);
                                                    }

                                                } while (bytesRead > 0);

                                                outFile.Flush();
                                                outFile.Close();
                                            }
                                        }
                                        // The cache total grows by the expected Size, which the
                                        // length check above made equal to the bytes received.
                                        DataManager.CacheSize += image.Size;
                                        image.CachedPath = cachedPictureUrl;
                                        AddImage(image);
                                    }
                                    catch
                                    {
                                    }
                                }
                            );

                        }

                        lock (m_dummyLockObject)
                        {
                            // Clamped at 0 because NewSearch may have reset the count to 0 while
                            // this request was still in flight.
                            m_NbProcessingImages = m_NbProcessingImages < 1 ? 0 : m_NbProcessingImages - 1;
                            m_inProgressRequest.Remove(req);
                        }

                        if(DataManager.ImagesQueue.Count <= 0 && NoMoreImageInQueue != null)
                        {
                            NoMoreImageInQueue();
                        }

                        // Starting the next download from each completion keeps the running count
                        // topped up until the queue is empty.
                        EnsureNextImageInCache();
                    }
                );

            }
            catch
            {
            }
        }

        static private void EnsurePicturesFolder(IsolatedStorageFile isoStore)
        {
            if (!isoStore.DirectoryExists("CachedPictures"))
            {
                isoStore.CreateDirectory("CachedPictures");
            }
        }
        #endregion
        #endregion
    }
}
