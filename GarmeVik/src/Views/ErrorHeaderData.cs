/*
 * Plain data holder for an error header with a title, a subtitle and a square image URL.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Runtime.Serialization.Json;

namespace GarmeVik.Views
{
    public class ErrorHeaderData
    {
        public string Title { get; set; }

        public string Subtitle { get; set; }

        public string SquareImageUrl { get; set; }
    }
}
