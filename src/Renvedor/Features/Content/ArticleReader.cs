/*
 * Reads text aloud one sentence at a time with the platform text-to-speech. SetSpeakableText
 * splits the text into a queue of period-terminated pieces. PlayPause rebuilds the locale from the
 * saved voice and starts SpeakNext, which speaks the piece at the current position and, once that
 * piece completes, advances and calls itself again. Pausing cancels the utterance in progress but
 * keeps the position, so the next PlayPause resumes at the same piece. Stop, or reaching the end,
 * resets the position and calls the finish callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Renvedor.Core.Analytics;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Renvedor.Features
{
    public class ArticleReader
    {
        private List<string> _readQueue = new List<string>();
        private bool _isPlaying;
        private int _readPosition = 0;
        private SpeechOptions _speechOptions;
        private CancellationTokenSource _readCancellationTokenSource;
        private readonly Action onFinishedSpeaking;
        private readonly ArticleReaderSettings _articleReaderSettings;

        public ArticleReader(Action onFinishedSpeaking = null, ArticleReaderSettings articleReaderSettings = null)
        {
            this.onFinishedSpeaking = onFinishedSpeaking;
            this._articleReaderSettings = articleReaderSettings ?? new ArticleReaderSettings();
        }

        public bool IsPlaying => this._isPlaying;
        
        public void SetSpeakableText(string text)
        {
            // Split drops the periods, so one is appended to each piece again. A trailing period
            // yields a final piece holding only "."; for example, "A. B." gives "A.", " B." and
            // ".".
            var readQueue = text.Split('.').Select(s => s + ".").ToList();

            // Only different text resets the position, so setting the same text again keeps a
            // paused reader at its place.
            if (!readQueue.SequenceEqual(this._readQueue))
            {
                this._readPosition = 0;
            }

            this._readQueue.Clear();
            this._readQueue = readQueue;
        }

        public async Task PlayPause()
        {
            if (this._readQueue == null || !this._readQueue.Any())
            {
                return;
            }

            // Pausing cancels the current utterance and leaves _readPosition alone. Resuming
            // rebuilds the speech options first, so a voice changed while paused takes effect.
            if (this._isPlaying)
            {
                this._isPlaying = false;
                this.StopSpeaking();
            }
            else
            {
                await RefreshSpeechOptions();
                this._isPlaying = true;
                this.SpeakNext();
            }
        }

        /// <summary>
        /// Returns true only when it actually paused, which tells callers whether there is playback
        /// to resume.
        /// </summary>
        public async Task<bool> TryPausePlayback()
        {
            if (this._isPlaying)
            {
                await this.PlayPause();
                return true;
            }

            return false;
        }

        public void Stop()
        {
            // Cancellation comes before the flag check, so an utterance is cancelled even when the
            // reader is already paused. The position reset and the finish callback run only when
            // it was playing.
            this.StopSpeaking();

            if (!this._isPlaying)
            {
                return;
            }

            this._isPlaying = false;
            this._readPosition = 0;

            this.onFinishedSpeaking?.Invoke();
        }

        private void StopSpeaking()
        {
            // A source is cancelled once; one that is already cancelled is left as it is.
            if (this._readCancellationTokenSource?.IsCancellationRequested == false)
            {
                this._readCancellationTokenSource.Cancel();
            }
        }

        private void SpeakNext()
        {
            if (!this._isPlaying)
            {
                return;
            }

            // Past the last piece: with 3 pieces, position 3 ends playback through Stop, which
            // resets the position to 0 and fires the finish callback.
            if (this._readPosition > this._readQueue.Count - 1)
            {
                this.Stop();
                return;
            }

            var speakableText = this._readQueue[this._readPosition];

            // Each utterance gets its own source. It is captured locally, so the continuation
            // checks the token of its own utterance and not one replaced by a later SpeakNext.
            var readCancellationTokenSource = this._readCancellationTokenSource = new CancellationTokenSource();
            // The continuation runs on the synchronization context of the caller, so position
            // changes and the next SpeakNext happen on that context rather than on a pool thread.
            TextToSpeech.SpeakAsync(speakableText, this._speechOptions, readCancellationTokenSource.Token)
                .ContinueWith(t =>
                {
                    // A failed utterance stops playback and logs the position, queue length, text
                    // and serialized options.
                    if (t.IsFaulted)
                    {
                        this.Stop();

                        DependencyService.Get<IDiagnosticService>().TrackError(t.Exception, new()
                        {
                            { "Message", "Stopped speaking due to error." },
                            { "Position", this._readPosition.ToString() },
                            { "QueueLength", this._readQueue.Count().ToString() },
                            { "Text", speakableText },
                            { "Options", JsonSerializer.Serialize(this._speechOptions) },
                        });                        
                        return;
                    }

                    // A cancelled utterance, from a pause or a stop, must not advance the position
                    // or chain to the next piece.
                    if (readCancellationTokenSource.IsCancellationRequested)
                    {
                        return;
                    }

                    this._readPosition++;
                    this.SpeakNext();

                }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private async Task RefreshSpeechOptions()
        {
            var currentVoice = this._articleReaderSettings.GetCurrentVoice();
            // When no locale matches the stored voice name, the lookup returns null and Locale is
            // left null in the options.
            var locale = await this._articleReaderSettings.GetLocaleFromVoice(currentVoice);

            this._speechOptions = new()
            {
                Locale = locale
            };
        }
    }
}
