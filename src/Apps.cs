/*
 * Keeps a static registry of app descriptions and builds a shuffled listing from it. Each
 * constructed instance adds itself to All, and getRandom reads that list to order apps with forced
 * entries first. Instances hold identifiers, ad and map settings, an icon path and a version, and
 * the UrlSuffix and IconPath setters normalize what they receive. Name chooses a localized name by
 * the current UI culture, so LocalizedAppNames must be set before Name is read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Xml.Serialization;
using System.Windows.Threading;
using Microsoft.Advertising.Mobile.UI;
using System.Globalization;
namespace Images
{
    public class Apps
    {
        /// <summary>
        /// Shared by every instance; this class adds to it but never removes entries.
        /// </summary>
        public static List<Apps> All = new List<Apps>();

        private bool m_forceOnTop;
        private AppConfig.ReleaseTypes m_releaseType;

        private string[] m_localizedAppNames;
        private string m_Id = "";
        private string m_appUrl = "";
        private string m_version = "v1.0";
 
        // general stuff

        private string m_adUnitId = "";
        private string m_adApplicationId = "";

        private string m_millennialMediaAdAPID = "";
        private string m_bingMapKey = "";
        private string m_bingSearchKey = "";

        private AppConfig.AdPublisher m_adNetwork = AppConfig.AdPublisher.microsoft;

        private string m_iconPath = "";

        public int MaxAdsDisplayed = 3000;

        public Apps()
        {
            // Registering here means every instance created, even a temporary one, becomes a
            // candidate in getRandom.
            All.Add(this);
        }

        /// <summary>
        /// Apps whose Id equals excludeId, or is "skeleton" in any letter case, are left out.
        /// </summary>
        public static List<Apps> getRandom(string excludeId = "")
        {
            var newList = new List<Apps>();
            var rnd = new Random();
            var idx = 0;

            var forceTop = All.Where(a=> a.ForceOnTop && a.Id != excludeId && a.Id.ToLower() != "skeleton").ToList();

            var notForceTop = All.Where(a => !a.ForceOnTop && a.Id!=excludeId && a.Id.ToLower()!="skeleton").ToList();

            foreach (var app in forceTop)
            {
                // Each forced app goes to a random slot in 0..idx, so forced apps are shuffled
                // among themselves within the first idx positions. With A and B forced, A lands at
                // 0 and B at 0 or 1, leaving idx at 2.
                newList.Insert(rnd.Next(0, idx + 1), app);
                idx++;
            }

            foreach (var app in notForceTop)
            {
                // The lower bound idx keeps every other app after all forced ones. With two forced
                // apps, the first other app goes to slot 2 and the next to 2 or 3.
                newList.Insert(rnd.Next(idx, newList.Count + 1), app);
            }

            return newList;
        }
        public string Id { get { return m_Id; } set { m_Id=value; } }

        public bool ForceOnTop { get { return m_forceOnTop; } set { m_forceOnTop = value; } }
        
        public string UrlSuffix
        {
            get
            {
                return m_appUrl;
            }
            set
            {
                // Leading slashes are collapsed into exactly one, so "apps/x" and "//apps/x" both
                // become "/apps/x".
                m_appUrl = "/" + value.TrimStart(new char[] { '/' });
            }
        }
        public string Version
        {
            get
            {
                return m_version;
            }
            set
            {
                m_version = value;
            }
        }

        public string AdUnitId
        {
            get
            {
                return m_adUnitId;
            }
            set
            {
                m_adUnitId = value;
            }
        }
        public string AdApplicationId
        {
            get
            {
                return m_adApplicationId;
            }
            set
            {
                m_adApplicationId = value;
            }
        }
        public string MillennialMediaAdAPID
        {
            get
            {
                return m_millennialMediaAdAPID;
            }
            set
            {
                m_millennialMediaAdAPID = value;
            }
        }


        public string BingMapKey
        {
            get
            {
                return m_bingMapKey;
            }
            set
            {
                m_bingMapKey = value;
            }
        }
        public string BingSearchKey
        {
            get
            {
                return m_bingSearchKey;
            }
            set
            {
                m_bingSearchKey = value;
            }
        }

        public AppConfig.ReleaseTypes ReleaseType
        {
            get
            {
                return m_releaseType;
            }
            set
            {
                m_releaseType = value;
            }
        }
        public AppConfig.AdPublisher PreferredAdNetwork
        {
            get
            {
                return m_adNetwork;
            }
            set
            {
                m_adNetwork = value;
            }
        }

        public string IconPath
        {
            get
            {
                return m_iconPath;
            }
            set
            {
                // The path is lowercased and stripped of leading slashes, then prefixed only when
                // it lacks the images folder. "icon.png" becomes "/assets/images/icon.png", while
                // "/Assets/Images/Icon.png" is stored as "assets/images/icon.png".
                var path = value.ToLower().TrimStart(new char[] { '/' });
                if (!path.Contains("assets/images/"))
                    path = "/assets/images/" + path;
                m_iconPath = path;
            }
        }
        public string LocalizedAppNames
        {
            set
            {
                // Empty parts are dropped, so "Foo;;Bar" gives two names and shifts the positions
                // that Name relies on.
                m_localizedAppNames = value.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);

            }
        }

        public string Name
        {
            get
            {
                // Position 0 is the default, then 1 fr, 2 de, 3 es and 4 it. "fr-FR" matches "fr-"
                // and gives index 1, while a bare "fr" has no dash and falls back to 0. A culture
                // that maps past the last stored name throws.
                var ci=CultureInfo.CurrentUICulture.Name.ToLower();
                var resultIdx = 0;

                if (ci.Contains("fr-"))
                    resultIdx = 1;
                else if (ci.Contains("de-"))
                    resultIdx = 2;
                else if (ci.Contains("es-"))
                    resultIdx = 3;
                else if (ci.Contains("it-"))
                    resultIdx = 4;

                return m_localizedAppNames[resultIdx];
            }
        }

        private string m_paidVersionId = "";
        public string PaidVersionId
        {
            get
            {
                return m_paidVersionId;
            }
            set
            {
                m_paidVersionId = value;
            }
        }
    }
}
