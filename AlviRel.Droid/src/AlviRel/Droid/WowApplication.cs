/*
 * Connects the app process to Android's media system. At startup it loads native audio libraries,
 * creates a low-importance playback channel, requests audio focus, prepares the player, and builds
 * a media session whose callbacks forward transport commands to the shared WMMediaPlayer.Instance.
 * It then subscribes to the player's status and song events: each event rebuilds the notification
 * and pushes fresh metadata and playback state to the session, and status changes also start or
 * stop PlayerService. The static GlobalContext, MyNotificationManager and MySession are set in
 * OnCreate and must exist before CreateNotification, the event handlers or the callbacks run.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Media;
using Android.Media.Session;
using Android.OS;
using Android.Runtime;
using Java.Lang;
using AlviRel.EmbeddedResources;
using AlviRel.Model.WMMediaPlayer;

namespace AlviRel.Droid
{
	[Application(Debuggable = false, Label = "WOW!", ManageSpaceActivity = typeof(MainActivity), LargeHeap = true)]
	public class WowApplication : Application, AudioManager.IOnAudioFocusChangeListener
	{
		#region Constants
		// NotificationChannelId, NotificationId and PlaybackEventRequestCode are the unique constant values
		// that allow the ongoing media playback notification to be hidden as necessary
		public const string NotificationChannelId = "12345";
		public const int NotificationId = 12345;

		// The playback event request code is an arbitrary declaration that we attach to our
		// playback event intents, this ensures a consistent pending intent across invocations
		// and allows us to cancel them, for instance when the playback notification is hidden
		private const int PlaybackEventRequestCode = 999;

		// The PlayAction, PauseAction, FwdAction and BwdAction fields contain simple key names
		// that we attach to our playback event intents - these allow us to determine the kind
		// of control event which needs to be processed, helping to differentiate control events
		// when multiple action icons are used (as is the case with our notification view)
		public const string PlayAction = "PLAY";
		public const string PauseAction = "PAUSE";
		public const string FwdAction = "FWD";
		public const string BwdAction = "BWD";
		#endregion

		// Default artwork for displaying in notifications and the lock screen
		private static Bitmap _defaultNotificationArtwork;

		/// <summary>
		/// One callbacks instance is created when the type initialises and is attached to every
		/// session that OnCreate builds.
		/// </summary>
		public static MediaSessionCallbacks MediaCallbacks { get; private set; } = new MediaSessionCallbacks();

		public class MediaSessionCallbacks : MediaSession.Callback
		{
			public override void OnPlay()
			{
				// An empty queue or a player that is already playing makes this a no-op. After
				// playback starts, the session is marked active so Android routes media buttons to
				// it.
				if (WMMediaPlayer.Instance.Count > 0 && !WMMediaPlayer.Instance.IsPlaying)
				{
					WMMediaPlayer.Instance.Play();

					if (WowApplication.MySession.Active == false)
					{
						WowApplication.MySession.Active = true;
					}
				}
			}
			/// <summary>
			/// Pauses only when something is playing, so a repeated pause request does nothing.
			/// </summary>
			public override void OnPause()
			{
				if (WMMediaPlayer.Instance.Count > 0 && WMMediaPlayer.Instance.IsPlaying)
				{
					WMMediaPlayer.Instance.Pause();
				}
			}
			/// <summary>
			/// Stop is handled as a pause. The session is deactivated only if playback was running,
			/// so stopping while paused leaves it active.
			/// </summary>
			public override void OnStop()
			{
				if (WMMediaPlayer.Instance.Count > 0 && WMMediaPlayer.Instance.IsPlaying)
				{
					WMMediaPlayer.Instance.Pause();

					if (WowApplication.MySession.Active == true)
					{
						WowApplication.MySession.Active = false;
					}
				}
			}
			public override void OnSkipToNext()
			{
				// NextItem is null at the end of the queue, so skipping forward from the last item
				// does nothing rather than wrapping.
				if (WMMediaPlayer.Instance.Count > 0 && WMMediaPlayer.Instance.CurrentItem != null && WMMediaPlayer.Instance.NextItem != null)
				{
					WMMediaPlayer.Instance.PlayItem(WMMediaPlayer.Instance.NextItem, false);
				}
			}
			public override void OnSkipToPrevious()
			{
				if (WMMediaPlayer.Instance.Count > 0)
				{
					// With the current item at index 3, this plays item 2; at index 0,
					// previousIndex is -1 and nothing happens.
					var previousIndex = WMMediaPlayer.Instance.IndexOfCurrentItem - 1;

					if (previousIndex >= 0)
					{
						WMMediaPlayer.Instance.PlayItem(WMMediaPlayer.Instance[previousIndex], false);
					}
				}
			}
			/// <summary>
			/// Defers to the base class, which converts media-button key events into the
			/// OnPlay/OnPause/skip callbacks above.
			/// </summary>
			public override bool OnMediaButtonEvent(Intent mediaButtonIntent)
			{
				return base.OnMediaButtonEvent(mediaButtonIntent);
			}
		}

		public WowApplication()
		{
		}
		/// <summary>
		/// Xamarin calls this constructor when Java creates the managed peer through JNI.
		/// </summary>
		public WowApplication(IntPtr handle, JniHandleOwnership ownership) : base(handle, ownership)
		{
		}

		public static Context GlobalContext { get; set; }

		public static NotificationManager MyNotificationManager { get; set; }
		static AudioManager MyAudioManager { get; set; }

		public static MediaSession MySession { get; set; }

		public override void OnCreate()
		{
			base.OnCreate();

			// Kept so that static members such as CreateNotification can build intents without an
			// instance.
			WowApplication.GlobalContext = this.ApplicationContext;

			// The native libraries are loaded before the audio environment is set up further down,
			// which needs them.
			JavaSystem.LoadLibrary("bass");
			JavaSystem.LoadLibrary("bass_aac");
			JavaSystem.LoadLibrary("bass_fx");
			JavaSystem.LoadLibrary("bassflac");
			JavaSystem.LoadLibrary("bassmix");
			JavaSystem.LoadLibrary("tags");

			// The static guard means the manager is fetched and the channel created once per
			// process.
			if (WowApplication.MyNotificationManager == null)
			{
				WowApplication.MyNotificationManager = (NotificationManager)this.GetSystemService(Context.NotificationService);

				// Notification channels was introduced in Android 8 - the support library does not handle this so we
				// need to take different steps based upon the version of Android we are operating on
				if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
				{
					// Create a notification channel to be able to issue the playback notification
					var channel = new NotificationChannel(NotificationChannelId, "Music Playback", NotificationImportance.Low);
					// Vibration and sound are turned off so the frequent notification rebuilds on
					// every song or status change stay silent.
					channel.EnableVibration(false);
					channel.SetSound(null, null);

					WowApplication.MyNotificationManager.CreateNotificationChannel(channel);
				}
			}

			if (WowApplication.MyAudioManager == null)
			{
				WowApplication.MyAudioManager = (AudioManager)this.GetSystemService(Context.AudioService);
			}

			// This instance is the focus listener, so focus changes arrive at OnAudioFocusChange
			// below.
			WowApplication.MyAudioManager.RequestAudioFocus(this, Android.Media.Stream.Music, AudioFocus.Gain);

			// Boostrap our audio system
			WMMediaPlayer.SetupAudioEnvironment(true);

			// A launcher-style intent, so tapping the session's activity brings the existing app
			// task forward.
			var activityIntent = new Intent(ApplicationContext, typeof(MainActivity));
			activityIntent.SetAction(Intent.ActionMain);
			activityIntent.AddCategory(Intent.CategoryLauncher);

			// Setup our media session
			if (MySession != null)
			{
				// Any previous session held in the static property is released before it is
				// replaced, so only one session remains registered.
				MySession.Release();
			}

			MySession = new MediaSession(this, "Music Session");
			// With this flag the session receives headset and lock-screen button events, which
			// reach MediaCallbacks.
			MySession.SetFlags(MediaSessionFlags.HandlesMediaButtons);
			MySession.SetCallback(MediaCallbacks);
			// Request code 123 keeps this pending intent separate from the notification's content
			// intent, which uses code 0.
			MySession.SetSessionActivity(PendingIntent.GetActivity(this.ApplicationContext, 123, activityIntent, PendingIntentFlags.UpdateCurrent));

			PushServiceAndroid.Init(this);

			// Subscriptions come last because the handlers use MySession and the notification
			// channel, which must already exist.
			WMMediaPlayer.Instance.PlaybackStatusChangedEvent += PlaybackStatusChangedEvent;
			WMMediaPlayer.Instance.SongChangedEvent += SongChangedEvent;
		}

		void SongChangedEvent(object sender, WMMediaPlayer.SongChangedEventArgs e)
		{
			UpdateNotification();
			UpdatePlaybackInfo();
		}

		void PlaybackStatusChangedEvent(object sender, WMMediaPlayer.PlaybackStatusChangedEventArgs e)
		{
			// A playing player gets the foreground service; any other status stops it. The
			// notification and session state are refreshed in both cases.
			if (WMMediaPlayer.Instance.IsPlaying == true)
			{
				StartPlaybackForegroundService();
			}
			else
			{
				var stopIntent = new Intent(this, typeof(PlayerService));
				stopIntent.SetAction(PlayerService.StopActionString);
				StopService(stopIntent);
			}

			UpdateNotification();
			UpdatePlaybackInfo();
		}

		/// <summary>
		/// Builds session metadata from the player's current state and omits any field whose source
		/// is null. Duration is converted to milliseconds: a CurrentDuration of 215.5 becomes
		/// 215500.
		/// </summary>
		public static MediaMetadata CreateMetadata()
		{
			var metadataBuilder = new MediaMetadata.Builder();

			if (WMMediaPlayer.Instance.CurrentItem?.DisplayName != null)
			{
				metadataBuilder.PutString(MediaMetadata.MetadataKeyDisplayTitle, WMMediaPlayer.Instance.CurrentItem.DisplayName);
			}

			if (WMMediaPlayer.Instance.CollectionName != null)
			{
				metadataBuilder.PutString(MediaMetadata.MetadataKeyAlbum, WMMediaPlayer.Instance.CollectionName);
			}

			if (WMMediaPlayer.Instance.CurrentItem != null)
			{
				metadataBuilder.PutLong(MediaMetadata.MetadataKeyDuration, (long)(WMMediaPlayer.Instance.CurrentItem.CurrentDuration * 1000));
			}

			return metadataBuilder.Build();
		}

		/// <summary>
		/// The default artwork is decoded lazily once. If the resource stream is null, the field
		/// stays null and loading is retried on the next access.
		/// </summary>
		static Bitmap DefaultNotificationArtwork
        {
			get
            {
				if (_defaultNotificationArtwork == null)
				{
					System.IO.Stream imgStream = EmbeddedResourceLoader.LoadResourceWithNameAsStream("EmbeddedResources.playlist_cover.png");

					if (imgStream != null)
                    {
						_defaultNotificationArtwork = BitmapFactory.DecodeStream(imgStream);
						imgStream.Close();
                    }
				}

				return _defaultNotificationArtwork;
            }
        }

		/// <summary>
		/// A one-entry cache, so the collection artwork is decoded only when CollectionIdentifier
		/// changes between notification rebuilds.
		/// </summary>
		static string StoredCollectionNotificationArtworkIdentifier { get; set; }
		static Bitmap StoredCollectionNotificationArtwork { get; set; }

		public static Notification CreateNotification()
		{
			var metadata = CreateMetadata();
			// Compact-view indices 0, 1 and 2 refer to the three actions added below in order:
			// previous, play or pause, next. Changing the action count or order must keep these in
			// step.
			var style = new Notification.MediaStyle()
							.SetMediaSession(MySession.SessionToken)
							.SetShowActionsInCompactView(new int[] { 0, 1, 2 });

			var activityIntent = new Intent(GlobalContext, typeof(MainActivity));
			activityIntent.SetAction(Intent.ActionMain);
			activityIntent.AddCategory(Intent.CategoryLauncher);

			var activityPendingIntent = PendingIntent.GetActivity(GlobalContext, 0, activityIntent, PendingIntentFlags.UpdateCurrent);

			Bitmap artwork = null;
			// A null CollectionIdentifier never matches, so the artwork is decoded again on each
			// call in that case.
			if (WMMediaPlayer.Instance.CollectionIdentifier != null && WMMediaPlayer.Instance.CollectionIdentifier.Equals(StoredCollectionNotificationArtworkIdentifier))
            {
				artwork = StoredCollectionNotificationArtwork;
            }
			else
			{
				if (WMMediaPlayer.Instance.CollectionArtwork is WMDataArtworkSource dataSource)
				{
					// If decoding returns null, that null is cached under the identifier, and
					// later rebuilds fall back to DefaultNotificationArtwork without decoding
					// again.
					var bitmap = BitmapFactory.DecodeByteArray(dataSource.Data, 0, dataSource.Data.Length);
					StoredCollectionNotificationArtwork = bitmap;
					artwork = bitmap;
					StoredCollectionNotificationArtworkIdentifier = WMMediaPlayer.Instance.CollectionIdentifier;
				}
				else if (WMMediaPlayer.Instance.CollectionArtwork is WMFileArtworkSource fileSource)
				{
					var bitmap = BitmapFactory.DecodeFile(fileSource.Path);
					StoredCollectionNotificationArtwork = bitmap;
					artwork = bitmap;
					StoredCollectionNotificationArtworkIdentifier = WMMediaPlayer.Instance.CollectionIdentifier;
				}
			}

			Notification.Builder builder = null;

			// On API 26 and later the builder must name the channel created in OnCreate, otherwise
			// the notification is not shown.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				builder = new Notification.Builder(GlobalContext, WowApplication.NotificationChannelId);
			}
			else
			{
				builder = new Notification.Builder(GlobalContext);
			}

			// Title and text come from the metadata's derived description. The large icon falls
			// back to the default artwork when no collection artwork is available.
			builder.SetStyle(style)
				   .SetSmallIcon(Resource.Drawable.wm_notification)
				   .SetVisibility(NotificationVisibility.Public)
				   .SetContentIntent(activityPendingIntent)
				   .SetContentTitle(metadata.Description.Title)
				   .SetContentText(metadata.Description.Subtitle)
				   .SetLargeIcon(artwork ?? DefaultNotificationArtwork);

			// All four broadcasts share one request code, but their actions differ, so Android
			// treats them as distinct pending intents. CancelCurrent replaces each one on every
			// rebuild, and SetPackage limits delivery to this app.
			var pauseIntent = PendingIntent.GetBroadcast(GlobalContext, PlaybackEventRequestCode, new Intent(WowApplication.PauseAction).SetPackage(GlobalContext.PackageName), PendingIntentFlags.CancelCurrent);
			var playIntent = PendingIntent.GetBroadcast(GlobalContext, PlaybackEventRequestCode, new Intent(WowApplication.PlayAction).SetPackage(GlobalContext.PackageName), PendingIntentFlags.CancelCurrent);
			var fwdIntent = PendingIntent.GetBroadcast(GlobalContext, PlaybackEventRequestCode, new Intent(WowApplication.FwdAction).SetPackage(GlobalContext.PackageName), PendingIntentFlags.CancelCurrent);
			var bwdIntent = PendingIntent.GetBroadcast(GlobalContext, PlaybackEventRequestCode, new Intent(WowApplication.BwdAction).SetPackage(GlobalContext.PackageName), PendingIntentFlags.CancelCurrent);

			builder.AddAction(Resource.Drawable.wm_notification_prev, "Bwd", bwdIntent);

			// The middle action toggles between pause and play with the player state, which keeps
			// exactly three actions for the compact view.
			if (WMMediaPlayer.Instance.IsPlaying)
			{
				builder.AddAction(Resource.Drawable.wm_notification_pause, "Pause", pauseIntent);
			}
			else
			{
				builder.AddAction(Resource.Drawable.wm_notification_play, "Play", playIntent);
			}

			builder.AddAction(Resource.Drawable.wm_notification_next, "Fwd", fwdIntent);

			return builder.Build();
		}

		void UpdateNotification()
		{
			// Reusing NotificationId replaces the existing notification in place instead of
			// posting a new one.
			MyNotificationManager.Notify(NotificationId, CreateNotification());
		}

		void UpdatePlaybackInfo()
		{
			// With no current item, the session's metadata and state are cleared, so lock-screen
			// controls show nothing.
			if (WMMediaPlayer.Instance.CurrentItem != null)
			{
				MySession.SetMetadata(CreateMetadata());
				var stateBuilder = new PlaybackState.Builder();

				if (WMMediaPlayer.Instance.IsPlaying)
				{
					// Position is converted from seconds to milliseconds at a playback speed of 1:
					// 12.3 s becomes 12300.
					stateBuilder.SetState(PlaybackStateCode.Playing, (long)(WMMediaPlayer.Instance.CurrentItem.CurrentPosition * 1000), 1);
				}
				else
				{
					stateBuilder.SetState(PlaybackStateCode.Paused, (long)(WMMediaPlayer.Instance.CurrentItem.CurrentPosition * 1000), 1);
				}

				stateBuilder.SetActions(PlaybackActions());
				MySession.SetPlaybackState(stateBuilder.Build());
			}
			else
			{
				MySession.SetMetadata(null);
				MySession.SetPlaybackState(null);
			}
		}

		long PlaybackActions()
		{
			// The mask is fixed whatever the queue holds; the callbacks do their own bounds checks
			// when an action arrives.

			// Always allow play/pause as a compatibility action
			return (long)(PlaybackStateActions.Pause | PlaybackStateActions.Play | PlaybackStateActions.SkipToPrevious | PlaybackStateActions.SkipToNext);
		}

		void StartPlaybackForegroundService()
		{
			var intent = new Intent(this, typeof(PlayerService));
			intent.SetAction(PlayerService.PlayActionString);

			// From API 26 a background start needs StartForegroundService, after which Android
			// expects the service to call StartForeground promptly.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				this.StartForegroundService(intent);
			}
			else
			{
				this.StartService(intent);
			}
		}

		public void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange)
		{
			switch (focusChange)
			{
				case AudioFocus.Gain:
					// We don't do anything here
					break;
				case AudioFocus.GainTransient:
					break;
				case AudioFocus.GainTransientExclusive:
					break;
				case AudioFocus.GainTransientMayDuck:
					break;
				case AudioFocus.LossTransient:
				case AudioFocus.LossTransientCanDuck:
					break;
				// Only a permanent loss is acted on: focus is abandoned and playback paused.
				// Transient losses and all gains fall through unchanged.
				case AudioFocus.Loss:
					WowApplication.MyAudioManager.AbandonAudioFocus(this);
					if (WMMediaPlayer.Instance.IsPlaying)
					{
						WMMediaPlayer.Instance.Pause();
					}
					break;
			}
		}
	}
}
