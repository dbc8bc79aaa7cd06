/*
 * Plays a stretch of silence of fixed length: a sample counter advances as each read fills the
 * caller's buffer with zeros, and reads return -1 once the counter reaches the duration's sample
 * total.
 */
using System;
using System.Runtime.InteropServices;
namespace AlviRel.Model.WMMediaPlayer {
	public class WMSilenceItem : WMMediaItem {
		public WMSilenceItem(double duration) : base(null) {
			BaseDuration = duration;
		}

		private double SamplesToSeconds(long samples) {
			return samples / (double)96000 / (double)2;
		}
		/// <summary>
		/// Truncates toward zero, so 1.5 seconds gives 1.5 * 96000 * 2 = 288000 samples.
		/// </summary>
		private long SecondsToSamples(double seconds) {
			return (long)(seconds * 96000d * 2);
		}
		public override void AnalyzeSilence() { }
		public override void Prepare() { }
		public override void Free() { }
		public override void Rewind() {
			PlayedSamples = 0;
		}
		public override double CurrentDuration {
			get { return BaseDuration; }
		}
		public override double CurrentPosition {
			get {
				return SamplesToSeconds(PlayedSamples);
			}
			set {
				PlayedSamples = SecondsToSamples(value);
			}
		}
		public override bool IsPrepared => true;

		public override int OriginalBPM { get => 0; set { } }

		public override int ReadIntoBuffer(IntPtr buffer, int bytes) {
			// Each sample takes 4 bytes, so a 1024-byte request asks for 256 samples.
			long len = bytes / 4;
			var total = SecondsToSamples(BaseDuration);
			if (PlayedSamples + len > total) {
				// Clamps to the samples left so the position never passes the total.
				len = (int)(total - PlayedSamples);
			}
			if (len <= 0) {
				return -1;
			}
			var actualBytes = (int)len * 4;
			byte[] buf = new byte[actualBytes];
			Array.Clear(buf, 0, actualBytes);
			Marshal.Copy(buf, 0, buffer, actualBytes);
			PlayedSamples += len;
			return actualBytes;
		}
		public override int ReadIntoBuffer(float[] buffer, int bytes) {
			var total = SecondsToSamples(BaseDuration);
			int dataLen = 0;
			// Writes one zero per 4 requested bytes and stops at the end of the silence.
			for (int i = 0, count = bytes / 4; i < count; i++) {
				if(PlayedSamples >= total) {
					break;
				}
				buffer[i] = 0;
				PlayedSamples++;
				dataLen += 4;
			}
			if (dataLen > 0) {
				return dataLen;
			} else {
				return -1;
			}
		}
	}
}
