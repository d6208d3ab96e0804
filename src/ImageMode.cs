/*
 * Names two image modes: free input and hard-coded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Automation;

namespace Images
{
    public enum ImageMode
    {
        FreeInput,
        HardCoded
    }
}
