// Stand-in for Unity's web request of a local file and its audio clip download handler; the clip's
// length and channels are decoded from the MP3 with NLayer.
using System;
using System.IO;
using NLayer;

namespace UnityEngine.Networking;

public class UnityWebRequest : IDisposable
{
    private readonly string uri;

    private UnityWebRequest(string uri)
    {
        this.uri = uri;
    }

    public DownloadHandlerAudioClip downloadHandler { get; set; }
    public string error { get; private set; }
    public bool isNetworkError { get; private set; }
    public bool isHttpError => false;

    public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri);

    // Reads the file at once; the caller yields the returned request for one frame.
    public UnityWebRequest SendWebRequest()
    {
        try
        {
            downloadHandler.data = File.ReadAllBytes(uri.Substring("file:///".Length));
        }
        catch (Exception e)
        {
            error = e.Message;
            isNetworkError = true;
        }
        return this;
    }

    public void Dispose()
    {
    }
}

public class DownloadHandlerAudioClip
{
    public DownloadHandlerAudioClip(string uri, AudioType audioType)
    {
    }

    internal byte[] data;

    public static AudioClip GetContent(UnityWebRequest request)
    {
        var clip = new AudioClip { loadState = AudioDataLoadState.Failed };
        try
        {
            var mpeg = new MpegFile(new MemoryStream(request.downloadHandler.data));
            if (mpeg.Duration > TimeSpan.Zero)
            {
                clip.length = (float)mpeg.Duration.TotalSeconds;
                clip.channels = mpeg.Channels;
                clip.loadState = AudioDataLoadState.Loaded;
            }
        }
        catch (Exception)
        {
            // Bytes that hold no MPEG frame leave the clip Failed, as Unity does.
        }
        return clip;
    }
}
