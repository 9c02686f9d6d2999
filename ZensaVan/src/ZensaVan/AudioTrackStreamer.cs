/*
 * Background audio agent that builds an HTTP streaming source for each track: the AAC source when
 * the URL in the track's Tag has the content type audio/aac or audio/aacp, and the MP3 source
 * otherwise. It hands the source to the platform streamer and copies each stream title the source
 * reports into the track's Artist.
 */
using System;
using Microsoft.Phone.BackgroundAudio;
using GarmeVik.Streaming;
using ZensaVan.Utils;

namespace ZensaVan {
  public class AudioTrackStreamer : AudioStreamingAgent {
    private HttpMediaStreamSource _source;
    private AudioTrack _track;
    public AudioTrackStreamer() {
    }

    protected override void OnBeginStreaming(AudioTrack track, AudioStreamer streamer) {
      UdpLogger.WriteLine("AudioTrackStreamer.OnBeginStreaming");

      // Without a Tag there is no URL to play, so the agent completes at once.
      if (track.Tag == null) {
        UdpLogger.WriteLine("null tag!");
        NotifyComplete();

        return;
      }

      _track = track;

      var url = Url.FromString(track.Tag);
      HttpMediaStreamSource source;

      if (url.ContentType == "audio/aac" ||
        url.ContentType == "audio/aacp") {
        source = new AacMediaStreamSource(url);
      } else {
        source = new Mp3MediaStreamSource(url);
      }
      source.StreamTitleAvailable += _source_StreamTitleAvailable;

      streamer.SetSource(source);

      lock (this) {
        UdpLogger.WriteLine("Assign the source");
        _source = source;
      }
      SaveTitle("", -1);
    }

    private void _source_StreamTitleAvailable(string title, long timestamp) {
      UdpLogger.WriteLine("Stream title: {0}", title);
      SaveTitle(title, timestamp);

      if (_track != null)
        try {
          // Changes to Artist sit between BeginEdit and EndEdit; a failure is logged and playback
          // goes on.
          _track.BeginEdit();
          _track.Artist = title;
          _track.EndEdit();
        } catch (Exception e) {
          UdpLogger.WriteLine("Error updating track: {0}", e);
        }
    }

    private void SaveTitle(string title, long timestamp) {
    }

    protected override void OnCancel() {
      UdpLogger.WriteLine("AudioTrackStreamer.OnCancel");

      base.OnCancel();
    }
  }
}
