/*
 * Defines data contracts for Twitter search JSON and a Search method that URL-encodes the text,
 * downloads the results with WebClient and hands back the deserialized tweets. A transport error
 * goes to onError. onFinally runs after either path, because it sits in a finally block.
 */
using System;
using System.Net;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;
using System.Windows;

namespace GarmeVik.Services
{
	[DataContract]
	public class Twit
	{
		[DataMember]
		public string text { get; set; }
		/// <summary>
		/// HTML entities are decoded, so "&amp;amp;" becomes "&amp;".
		/// </summary>
		public string DecodedText { get { return System.Net.HttpUtility.HtmlDecode(text); } }

		[DataMember]
		public string from_user { get; set; }

		[DataMember]
		public string profile_image_url { get; set; }

		[DataMember]
		public DateTime created_at { get; set; }
	}

	[DataContract]
	public class TwitterResults
	{
		[DataMember]
		public Twit[] results { get; set; }
	}

	public static class TwitterService
	{
		private const string TwitterSearchQuery = "http://search.twitter.com/search.json?q={0}";
		
		public static void Search(string searchText, Action<IEnumerable<Twit>> onSearchCompleted = null, Action<Exception> onError = null, Action onFinally = null)
		{
			WebClient webClient = new WebClient();

			webClient.OpenReadCompleted += (sender, e) =>
				{
					try
					{
						if (e.Error != null)
						{
							if (onError != null)
								onError(e.Error);
							// After this return the finally block still runs onFinally.
							return;
						}

						using Stream response = e.Result;

						var json = new DataContractJsonSerializer(typeof(TwitterResults));
						// An exception from deserializing is not passed to onError. It leaves the
						// handler once onFinally has run.
						var result = (TwitterResults)json.ReadObject(response);

						if (onSearchCompleted != null)
							onSearchCompleted(result.results);
					}
					finally
					{
						if (onFinally != null)
							onFinally();
					}
				};

			// The text is encoded so spaces and symbols are sent safely in the q parameter.
			var query = System.Net.HttpUtility.UrlEncode(searchText);
			webClient.OpenReadAsync(new Uri(string.Format(TwitterSearchQuery, query)));
		}
	}
}
