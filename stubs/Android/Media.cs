// Stands in for Android (Mono.Android): notifications and their channels, audio focus, the media
// session with its metadata and playback state; it is not the real one. Nothing is shown or heard:
// the notification manager keeps the notifications posted (Notifications), the session what it was
// given. Audio focus goes to the last listener that asked for it; the one that held it is told of
// the loss. A metadata's description is its display title and subtitle when it has a display title,
// else the first two of its title, artist and album.
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;

namespace Android.App
{
    public enum NotificationImportance { Low = 2 }

    public enum NotificationVisibility { Public = 1 }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }
        public string Name { get; }
        public NotificationImportance Importance { get; }

        public void EnableVibration(bool vibration) { }

        public void SetSound(Net.Uri sound, Media.AudioAttributes audioAttributes) { }
    }

    public class NotificationManager : Java.Lang.Object
    {
        /// <summary>Stand-in setting: whether the user lets the app show notifications.</summary>
        public static bool Enabled { get; set; } = true;

        public Dictionary<string, NotificationChannel> Channels { get; } = new Dictionary<string, NotificationChannel>();

        /// <summary>The notifications posted, by id.</summary>
        public Dictionary<int, Notification> Notifications { get; } = new Dictionary<int, Notification>();

        public void CreateNotificationChannel(NotificationChannel channel) => Channels[channel.Id] = channel;

        public void Notify(int id, Notification notification) => Notifications[id] = notification;

        public bool AreNotificationsEnabled() => Enabled;
    }

    public class Notification
    {
        public class Action
        {
            public int Icon { get; set; }
            public string Title { get; set; }
            public PendingIntent ActionIntent { get; set; }
        }

        public string ChannelId { get; private set; }
        public Style NotificationStyle { get; private set; }
        public int SmallIcon { get; private set; }
        public NotificationVisibility Visibility { get; private set; }
        public PendingIntent ContentIntent { get; private set; }
        public string ContentTitle { get; private set; }
        public string ContentText { get; private set; }
        public Bitmap LargeIcon { get; private set; }
        public List<Action> Actions { get; } = new List<Action>();

        public abstract class Style
        {
        }

        public class MediaStyle : Style
        {
            public Media.Session.MediaSession.Token Token { get; private set; }
            public int[] CompactActions { get; private set; }

            public MediaStyle SetMediaSession(Media.Session.MediaSession.Token token) { Token = token; return this; }
            public MediaStyle SetShowActionsInCompactView(params int[] actions) { CompactActions = actions; return this; }
        }

        public class Builder
        {
            readonly Notification n = new Notification();

            public Builder(Context context) { }
            public Builder(Context context, string channelId) { n.ChannelId = channelId; }

            public Builder SetStyle(Style style) { n.NotificationStyle = style; return this; }
            public Builder SetSmallIcon(int icon) { n.SmallIcon = icon; return this; }
            public Builder SetVisibility(NotificationVisibility visibility) { n.Visibility = visibility; return this; }
            public Builder SetContentIntent(PendingIntent intent) { n.ContentIntent = intent; return this; }
            public Builder SetContentTitle(string title) { n.ContentTitle = title; return this; }
            public Builder SetContentText(string text) { n.ContentText = text; return this; }
            public Builder SetLargeIcon(Bitmap icon) { n.LargeIcon = icon; return this; }
            public Builder AddAction(int icon, string title, PendingIntent intent) { n.Actions.Add(new Action { Icon = icon, Title = title, ActionIntent = intent }); return this; }
            public Notification Build() => n;
        }
    }
}

namespace Android.Media
{
    public enum Stream { Music = 3 }

    public enum AudioFocus
    {
        Gain = 1, GainTransient = 2, GainTransientMayDuck = 3, GainTransientExclusive = 4,
        Loss = -1, LossTransient = -2, LossTransientCanDuck = -3
    }

    public enum AudioFocusRequest { Failed = 0, Granted = 1 }

    public class AudioAttributes
    {
    }

    public class AudioManager : Java.Lang.Object
    {
        public interface IOnAudioFocusChangeListener
        {
            void OnAudioFocusChange(AudioFocus focusChange);
        }

        IOnAudioFocusChangeListener holder;

        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener l, Stream streamType, AudioFocus durationHint)
        {
            var previous = holder;
            holder = l;
            if (previous != null && previous != l)
                previous.OnAudioFocusChange(durationHint == AudioFocus.Gain ? AudioFocus.Loss : AudioFocus.LossTransient);
            return AudioFocusRequest.Granted;
        }

        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener l)
        {
            if (holder == l)
                holder = null;
            return AudioFocusRequest.Granted;
        }
    }

    public class MediaDescription
    {
        public string Title { get; internal set; }
        public string Subtitle { get; }
    }

    public class MediaMetadata
    {
        public const string MetadataKeyAlbum = "android.media.metadata.ALBUM";
        public const string MetadataKeyDuration = "android.media.metadata.DURATION";
        public const string MetadataKeyDisplayTitle = "android.media.metadata.DISPLAY_TITLE";

        readonly Dictionary<string, object> values;

        MediaMetadata(Dictionary<string, object> values) { this.values = values; }

        public string GetString(string key) => values.TryGetValue(key, out var value) ? value as string : null;

        /// <summary>Its title is the display title (the head sets no display subtitle).</summary>
        public MediaDescription Description => new MediaDescription { Title = GetString(MetadataKeyDisplayTitle) };

        public class Builder
        {
            readonly Dictionary<string, object> values = new Dictionary<string, object>();

            public Builder PutString(string key, string value) { values[key] = value; return this; }
            public Builder PutLong(string key, long value) { values[key] = value; return this; }
            public MediaMetadata Build() => new MediaMetadata(new Dictionary<string, object>(values));
        }
    }
}

namespace Android.Media.Session
{
    [System.Flags]
    public enum MediaSessionFlags { HandlesMediaButtons = 1 }

    public enum PlaybackStateCode { Paused = 2, Playing = 3 }

    [System.Flags]
    public enum PlaybackStateActions : long { Pause = 2, Play = 4, SkipToPrevious = 16, SkipToNext = 32 }

    public class PlaybackState
    {
        public PlaybackStateCode State { get; private set; }
        public long Position { get; private set; }
        public float PlaybackSpeed { get; private set; }
        public long Actions { get; private set; }

        public class Builder
        {
            readonly PlaybackState s = new PlaybackState();

            public Builder SetState(PlaybackStateCode state, long position, float playbackSpeed) { s.State = state; s.Position = position; s.PlaybackSpeed = playbackSpeed; return this; }
            public Builder SetActions(long actions) { s.Actions = actions; return this; }
            public PlaybackState Build() => s;
        }
    }

    public class MediaSession
    {
        public sealed class Token
        {
        }

        /// <summary>What the session does on the system's transport controls and media buttons.</summary>
        public abstract class Callback
        {
            public virtual void OnPlay() { }
            public virtual void OnPause() { }
            public virtual void OnStop() { }
            public virtual void OnSkipToNext() { }
            public virtual void OnSkipToPrevious() { }

            /// <summary>Media buttons (key events) are not made here: not handled.</summary>
            public virtual bool OnMediaButtonEvent(Intent mediaButtonIntent) => false;
        }

        public MediaSession(Context context, string tag) { }

        public bool Active { get; set; }
        public Token SessionToken { get; } = new Token();
        public MediaSessionFlags Flags { get; private set; }
        public Callback Controls { get; private set; }
        public PendingIntent SessionActivity { get; private set; }
        public MediaMetadata Metadata { get; private set; }
        public PlaybackState PlaybackState { get; private set; }

        public void Release() { }
        public void SetFlags(MediaSessionFlags flags) => Flags = flags;
        public void SetCallback(Callback callback) => Controls = callback;
        public void SetSessionActivity(PendingIntent pi) => SessionActivity = pi;
        public void SetMetadata(MediaMetadata metadata) => Metadata = metadata;
        public void SetPlaybackState(PlaybackState state) => PlaybackState = state;
    }
}
