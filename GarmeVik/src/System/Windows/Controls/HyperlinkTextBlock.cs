/*
 * Data types for links in text. A Link pairs a key with a target URI and an optional action.
 * LinkClickEventArgs carries the URI and action of a clicked link, and LinkCollection is a plain
 * list of Link.
 */
namespace System.Windows.Controls
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Runtime.CompilerServices;
    using GarmeVik;

	internal class Link
	{
		private string text;
		/// <summary>
		/// The target name stays "_self" until it is set.
		/// </summary>
		private string targetName = "_self";

		public Link(string key, Uri navigateUri)
		{
			Key = key;
			NavigateUri = navigateUri;
		}

		public Link(string key, Uri navigateUri, string action)
			: this(key, navigateUri)
		{
			Action = action;
		}

		public string Key { get; set; }
		/// <summary>
		/// Lets XAML attribute strings be converted into a Uri.
		/// </summary>
		[TypeConverter(typeof(UriTypeConverter))]
		public Uri NavigateUri { get; set; }
		public string Action { get; set; }

		public string TargetName
		{
			get
			{
				return targetName;
			}
			set
			{
				this.targetName = value;
			}
		}

		public string Text
		{
			get
			{
				// Falls back to Key when the text is unset or empty. For example, new Link("Home",
				// uri).Text returns "Home".
				if (string.IsNullOrEmpty(text)) {
					return Key;
				}
				return text;
			}
			set
			{
				this.text = value;
			}
		}
	}
}

namespace System.Windows
{
	/// <summary>
	/// Carries a clicked link's URI and action. As a RoutedEventArgs, it can be passed with routed
	/// events.
	/// </summary>
	public class LinkClickEventArgs : RoutedEventArgs
	{
		public LinkClickEventArgs() : base()
		{
		}

	    public Uri NavigateUri { get; set; }

		public string Action { get; set; }
	}
}

namespace System.Windows.Controls { 
    using System;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Runtime.CompilerServices;

	/// <summary>
	/// Adds no members of its own beyond Collection&lt;Link&gt;.
	/// </summary>
	internal class LinkCollection : Collection<Link>
	{
		public LinkCollection()
		{
		}
	}
}
