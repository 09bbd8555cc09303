/*
 * Turns a microscope manager into a live-imaging source. It copies the manager's running state,
 * focus, focus limits, objective and acquisition channel into its own properties and events, and
 * raises NewFrameAvailable for each frame that arrives over a shared-memory connection. Start,
 * stop, focus stepping and autofocus are queued on the thread pool, so callers return at once and
 * failures are only logged. Display settings (min/max pixel and gamma) are read from and written
 * to the current channel, scaled by the camera's maximum intensity. Connection changes open or
 * close the shared memory, and the size of the last frame lets a clicked pixel be turned into a
 * stage move.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Manager;
using Maps.Plugins.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using Till.Browser.Connector;
using till.shared.memory;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public sealed class LaLiveImagingSource : ILiveImagingSource, IDisposable
    {
        ILaMicroscopeManager laMicroscopeManager;
        ILaMicroscopeSettings laMicroscopeSettings;
        /// <summary>
        /// Null until a connection opens it, and set back to null by DisconnectSharedMemory.
        /// </summary>
        private MapsCommunication sharedMem;
        /// <summary>
        /// The channel whose PropertyChanged is hooked. Every display property reads or writes
        /// through it and falls back to a fixed value while it is null.
        /// </summary>
        private IAcquisitionChannel currentChannel;
        /// <summary>
        /// Width and height of the most recent frame. Both stay zero until the first frame arrives,
        /// and MoveWithinImage takes the image centre from them.
        /// </summary>
        private int imageWidth;
        private int imageHeight;
        /// <summary>
        /// Makes Dispose run its body only once.
        /// </summary>
        private bool disposed;
        private bool isRunning;
        private Length focusStep;
        private Length focus;

        public LaLiveImagingSource(
            ILaMicroscopeManager laMicroscopeManager,
            ILaMicroscopeSettings laMicroscopeSettings)
        {
            this.laMicroscopeManager = laMicroscopeManager;
            this.laMicroscopeSettings = laMicroscopeSettings;

            // Dispose detaches exactly these five handlers.
            laMicroscopeManager.CurrentAcquisitionChannelChanged += laMicroscopeManager_CurrentAcquisitionChannelChanged;
            laMicroscopeManager.LiveSteamIsRunningChanged += laMicroscopeManager_LiveSteamIsRunningChanged;
            laMicroscopeManager.CurrentFocusChanged += laMicroscopeManager_CurrentFocusChanged;
            laMicroscopeManager.CurrentObjectiveChanged += laMicroscopeManager_CurrentObjectiveChanged;
            laMicroscopeManager.IsConnectedChanged += laMicroscopeManager_IsConnectedChanged;

            UpdateFocusStepChoices();
            // The third choice, or the last one when there are fewer. With the built-in list this
            // selects 1.0 µm. The setter also pushes the step to the manager, even before the
            // microscope is connected.
            FocusStep = FocusStepChoices[Math.Min(2, FocusStepChoices.Count - 1)];

            // When the manager is not yet connected, state is pulled later by
            // laMicroscopeManager_IsConnectedChanged.
            if (laMicroscopeManager.IsConnected)
            {
                ConnectToMicroscope(laMicroscopeManager);
            }
        }

        /// <summary>
        /// Pulls the manager's current state into this object. The IsRunning and Focus setters
        /// raise their events only when the value actually differs.
        /// </summary>
        private void ConnectToMicroscope(ILaMicroscopeManager laMicroscopeManager)
        {
            IsRunning = laMicroscopeManager.LiveStreamIsRunning;
            FocusLimits = laMicroscopeManager.FocusLimits;
            Focus = laMicroscopeManager.CurrentFocus;

            // The channel of an earlier connection is let go first, so its gamma changes are no
            // longer forwarded.
            if (currentChannel != null)
            {
                currentChannel.PropertyChanged -= CurrentAcquisitionChannel_PropertyChanged;
            }
            currentChannel = laMicroscopeManager.CurrentAcquisitionChannel;
            if (currentChannel != null)
            {
                currentChannel.PropertyChanged += CurrentAcquisitionChannel_PropertyChanged;
            }

            ConnectToSharedMemory();
        }

        void laMicroscopeManager_IsConnectedChanged(object sender, EventArgs e)
        {
            // On connect, the step list is rebuilt after ConnectToMicroscope, so the objective's
            // list can replace the built-in one. On disconnect, only the shared memory is closed:
            // the channel stays hooked and all properties keep their last values.
            if (laMicroscopeManager.IsConnected)
            {
                ConnectToMicroscope(laMicroscopeManager);
                UpdateFocusStepChoices();
            }
            else
            {
                DisconnectSharedMemory();
            }
        }

        private void ConnectToSharedMemory()
        {
            // If Open throws, the exception is logged and sharedMem keeps the new instance with no
            // ImageReceived handler, so no frames are delivered.
            try
            {
                sharedMem = new MapsCommunication();
                sharedMem.Open();
                sharedMem.ImageReceived += sharedMem_ImageReceived;
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception opening shared memory.", "InternalError", "LaLiveImagingSource", ex);
            }
        }

        private void DisconnectSharedMemory()
        {
            // When no memory was ever opened, the first line throws NullReferenceException, which
            // is caught and logged. The finally block clears the field in every case.
            try
            {
                sharedMem.ImageReceived -= sharedMem_ImageReceived;
                sharedMem.Close();
                sharedMem.Dispose();
            }
            catch (Exception ex)
            {
                Log.WriteException("Exception closing shared memory.", "InternalError", "LaLiveImagingSource", ex);
            }
            finally
            {
                sharedMem = null;
            }
        }

        void laMicroscopeManager_CurrentObjectiveChanged(object sender, EventArgs e)
        {
            UpdateFocusStepChoices();
        }

        /// <summary>
        /// Only the list is replaced. FocusStep is left unchanged, even if the new list does not
        /// contain it.
        /// </summary>
        private void UpdateFocusStepChoices()
        {
            if (laMicroscopeManager.CurrentObjective != null)
            {
                FocusStepChoices = laMicroscopeManager.CurrentObjective.ZSteps;
            }
            else
            {
                FocusStepChoices = new List<Length> {
                Length.FromMicrometers(0.1),
                Length.FromMicrometers(0.5),
                Length.FromMicrometers(1.0),
                Length.FromMicrometers(5),
                Length.FromMicrometers(10),
                Length.FromMicrometers(50),
                Length.FromMicrometers(100)
            };
            }
        }

        private void CurrentAcquisitionChannel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only Gamma is forwarded. Changes to PixelMin or PixelMax on the channel raise no
            // event from this handler.
            if (e.PropertyName.Equals("Gamma")) { OnGammaChanged(); }
        }

        private void laMicroscopeManager_LiveSteamIsRunningChanged(object sender, Base.Types.EventArgs<bool> e)
        {
            IsRunning = e.Data;
        }

        private void laMicroscopeManager_CurrentFocusChanged(object sender, Base.Types.EventArgs<Length> e)
        {
            Focus = e.Data;
        }

        /// <summary>
        /// Moves the PropertyChanged hook to the new channel. All four display events are then
        /// raised because each getter reads from currentChannel, so all four values may have
        /// changed at once.
        /// </summary>
        private void laMicroscopeManager_CurrentAcquisitionChannelChanged(
            object sender,
            Base.Types.EventArgs<IAcquisitionChannel> e)
        {
            if (currentChannel != null)
            {
                currentChannel.PropertyChanged -= CurrentAcquisitionChannel_PropertyChanged;
            }

            currentChannel = e.Data;

            if (currentChannel != null)
            {
                currentChannel.PropertyChanged += CurrentAcquisitionChannel_PropertyChanged;
            }

            OnMaxPixelFloatChanged();
            OnMinPixelFloatChanged();
            OnGammaChanged();
            OnDefaultGammaChanged();
        }

        private void sharedMem_ImageReceived(Image16BitDeviceData frame)
        {
            ImageReceived(frame);
            // The acknowledgement is sent only after every NewFrameAvailable handler has returned.
            // It is sent even when handling failed, because ImageReceived logs and swallows its
            // exceptions, and not when the memory was closed meanwhile.
            sharedMem?.SendAcknowledge("OK");
        }

        /// <summary>
        /// Stores the frame size even when nobody listens, so MoveWithinImage uses the latest size.
        /// PixelDepth is in bits: a pixel stride of 2 bytes gives 16.
        /// </summary>
        private unsafe void ImageReceived(Image16BitDeviceData frame)
        {
            try
            {
                imageWidth = frame.getWidth();
                imageHeight = frame.getHeight();
                // The delegate is copied to a local so that an unsubscribe between the null check
                // and the call cannot leave it null.
                var handler = NewFrameAvailable;
                if (handler != null)
                {
                    var newFrame = new NewFrameAvailableEventArgs
                    {
                        PixelSize = new System.Drawing.Size(frame.getWidth(), frame.getHeight()),
                        Buffer = new IntPtr(frame.getImageBuffer()),
                        Stride = frame.getScanlineStride(),
                        PixelDepth = 8 * frame.getPixelStride(),
                        PixelRangeMax = laMicroscopeManager.CameraMaxIntensity
                    };
                    handler(this, newFrame);
                }
            }
            catch (Exception ex)
            {
                Log.WriteException("ImageReceived failed: " + ex.Message, "InternalError", "LaLiveImagingSource", ex);
            }
        }

        /// <summary>
        /// Clears the manager reference after unhooking it, so any command issued afterwards fails
        /// inside its worker and is logged.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;

                laMicroscopeManager.CurrentFocusChanged -= laMicroscopeManager_CurrentFocusChanged;
                laMicroscopeManager.CurrentAcquisitionChannelChanged -= laMicroscopeManager_CurrentAcquisitionChannelChanged;
                laMicroscopeManager.LiveSteamIsRunningChanged -= laMicroscopeManager_LiveSteamIsRunningChanged;
                laMicroscopeManager.CurrentObjectiveChanged -= laMicroscopeManager_CurrentObjectiveChanged;
                laMicroscopeManager.IsConnectedChanged -= laMicroscopeManager_IsConnectedChanged;
                laMicroscopeManager = null;
                if (currentChannel != null)
                {
                    currentChannel.PropertyChanged -= CurrentAcquisitionChannel_PropertyChanged;
                }

                DisconnectSharedMemory();
            }
        }

        /// <summary>
        /// Returns before the stream starts. IsRunning changes later, when the manager raises
        /// LiveSteamIsRunningChanged.
        /// </summary>
        public void Start()
        {
            ThreadPool.QueueUserWorkItem((o) => { StartInternal(); });
        }

        private void StartInternal()
        {
            try
            {
                // The current channel is handed to the manager before the stream starts, so the
                // stream uses it.
                laMicroscopeManager.SetAcquisitionChannel(this, currentChannel);
                laMicroscopeManager.StartLiveStream();
            }
            catch (Exception ex)
            {
                Log.WriteException("StartLiveStream failed: " + ex.Message, "InternalError", "LaLiveImagingSource", ex);
            }
        }

        public void Stop()
        {
            // Queued like Start. The order in which queued Start and Stop work items run depends
            // on the thread pool.
            ThreadPool.QueueUserWorkItem((o) => { StopInternal(); });
        }

        private void StopInternal()
        {
            try
            {
                laMicroscopeManager.StopLiveStream();
            }
            catch (Exception ex)
            {
                Log.WriteException("StopLiveStream failed: " + ex.Message, "InternalError", "LaLiveImagingSource", ex);
            }
        }

        /// <summary>
        /// Set only from the manager, on connection and on its running-state event, and raises
        /// IsRunningChanged only on a real change.
        /// </summary>
        public bool IsRunning
        {
            get { return isRunning; }
            private set
            {
                if (value != isRunning)
                {
                    isRunning = value;
                    if (IsRunningChanged != null)
                    {
                        IsRunningChanged(this, new Base.Types.EventArgs<bool>(isRunning));
                    }
                }
            }
        }

        public event EventHandler<Base.Types.EventArgs<bool>> IsRunningChanged;

        public event EventHandler<NewFrameAvailableEventArgs> NewFrameAvailable;

        /// <summary>
        /// Assigned only in ConnectToMicroscope, so it holds the default until the first
        /// connection.
        /// </summary>
        public Limits<Length> FocusLimits
        {
            get; private set;
        }

        public void StepFocusUp()
        {
            // No step size is passed here. The step is the one last given to SetFocusStepSize by
            // the FocusStep setter.
            ThreadPool.QueueUserWorkItem((o) => { StepFocusUpInternal(); });
        }

        private void StepFocusUpInternal()
        {
            try
            {
                laMicroscopeManager.FocusStepUp();
            }
            catch (Exception ex)
            {
                Log.WriteException("Error in StepFocusUpInternal()", "InternalError", "LaLiveImagingSource", ex);
            }
        }

        public void StepFocusDown()
        {
            ThreadPool.QueueUserWorkItem((o) => { StepFocusDownInternal(); });
        }

        private void StepFocusDownInternal()
        {
            try
            {
                laMicroscopeManager.FocusStepDown();
            }
            catch (Exception ex)
            {
                Log.WriteException("Error in StepFocusDownInternal()", "InternalError", "LaLiveImagingSource", ex);
            }
        }

        /// <summary>
        /// Replaced by UpdateFocusStepChoices with the objective's ZSteps or the built-in
        /// seven-value list.
        /// </summary>
        public IList<Length> FocusStepChoices
        {
            get; set;
        }

        public Length FocusStep
        {
            get
            {
                return focusStep;
            }
            set
            {
                // The manager is called before the field is stored, so if SetFocusStepSize throws,
                // focusStep keeps its old value and the exception reaches the caller. Setting an
                // equal value makes no call at all.
                if (focusStep != value)
                {
                    laMicroscopeManager.SetFocusStepSize(value);
                    focusStep = value;
                }
            }
        }

        public Length Focus
        {
            get
            {
                return focus;
            }
            // Setting Focus only updates the field and raises FocusChanged. It does not move the
            // microscope; the value normally comes from the manager's focus event.
            set
            {
                if (focus != value)
                {
                    focus = value;
                    OnFocusChanged(focus);
                }
            }
        }

        public event EventHandler<Base.Types.EventArgs<Length>> FocusChanged;

        private void OnFocusChanged(Length newFocus)
        {
            if (FocusChanged != null)
            {
                FocusChanged(this, new Base.Types.EventArgs<Length>(newFocus));
            }
        }

        public void AutoFocus()
        {
            ThreadPool.QueueUserWorkItem((o) => { AutoFocusInternal(); });
        }

        private void AutoFocusInternal()
        {
            try
            {
                // Passes the step size read on the pool thread at the moment the work item runs.
                laMicroscopeManager.StartAutofocus(focusStep);
            }
            catch (Exception ex)
            {
                Log.WriteException("StartAutofocus failed: " + ex.Message, "InternalError", "LaLiveImagingSource", ex);
            }
        }

        /// <summary>
        /// Gets or sets minimum pixel value (0.0 to 1.0) used for live display.
        /// </summary>
        public double MinPixelFloat
        {
            get
            {
                // Example: PixelMin 1024 with a camera maximum of 4096 gives 0.25.
                return currentChannel == null ? 0.0 : (double)currentChannel.PixelMin / laMicroscopeManager.CameraMaxIntensity;
            }

            set
            {
                if (currentChannel != null)
                {
                    // The scaled value is rounded to the nearest integer, so 0.25 × 4095 = 1023.75
                    // stores 1024. Convert.ToUInt16 throws OverflowException when the product
                    // falls outside 0 to 65535. No change event is raised here.
                    currentChannel.PixelMin = Convert.ToUInt16(value * laMicroscopeManager.CameraMaxIntensity);
                }
            }
        }

        /// <summary>
        /// Occurs when <see cref="MinPixelFloat"/> was changed.
        /// </summary>
        public event EventHandler<Base.Types.EventArgs<double>> MinPixelFloatChanged;

        private void OnMinPixelFloatChanged()
        {
            if (MinPixelFloatChanged != null)
            {
                MinPixelFloatChanged(this, new Base.Types.EventArgs<double>(MinPixelFloat));
            }
        }

        /// <summary>
        /// Gets or sets maximum pixel value (0.0 to 1.0) used for live display.
        /// </summary>
        public double MaxPixelFloat
        {
            get
            {
                // With no channel the display range is the full 0.0 to 1.0.
                return currentChannel == null ? 1.0 : (double)currentChannel.PixelMax / laMicroscopeManager.CameraMaxIntensity;
            }

            set
            {
                if (currentChannel != null)
                {
                    currentChannel.PixelMax = Convert.ToUInt16(value * laMicroscopeManager.CameraMaxIntensity);
                }
            }
        }

        /// <summary>
        /// Occurs when <see cref="MaxPixelFloat"/> was changed.
        /// </summary>
        public event EventHandler<Base.Types.EventArgs<double>> MaxPixelFloatChanged;

        private void OnMaxPixelFloatChanged()
        {
            if (MaxPixelFloatChanged != null)
            {
                MaxPixelFloatChanged(this, new Base.Types.EventArgs<double>(MaxPixelFloat));
            }
        }

        public double Gamma
        {
            get
            {
                return currentChannel == null ? 0.0 : currentChannel.Gamma;
            }

            set
            {
                if (currentChannel != null)
                {
                    // GammaChanged is not raised here. It is raised only when the channel reports
                    // a "Gamma" property change to CurrentAcquisitionChannel_PropertyChanged.
                    currentChannel.Gamma = value;
                }
            }
        }

        public event EventHandler<Base.Types.EventArgs<double>> GammaChanged;
        private void OnGammaChanged()
        {
            if (GammaChanged != null)
            {
                GammaChanged(this, new Base.Types.EventArgs<double>(Gamma));
            }
        }

        public double DefaultGamma
        {
            get
            {
                // Looked up by the channel's Name in the settings. It changes only when the
                // channel changes, which is when DefaultGammaChanged is raised.
                return currentChannel == null
                    ? 0.0
                    : laMicroscopeSettings.GammaDefaults[currentChannel.Name];
            }
        }

        public event EventHandler<Base.Types.EventArgs<double>> DefaultGammaChanged;
        private void OnDefaultGammaChanged()
        {
            if (DefaultGammaChanged != null)
            {
                DefaultGammaChanged(this, new Base.Types.EventArgs<double>(DefaultGamma));
            }
        }

        /// <summary>
        /// Runs synchronously, unlike the other commands, and any exception from reading the
        /// manager or from MoveToAsync is logged rather than thrown.
        /// </summary>
        public void MoveWithinImage(Point pixel)
        {
            try
            {
                var pixelSize = laMicroscopeManager.PixelSize;
                var currentStagePosition = laMicroscopeManager.CurrentStagePosition;

                // The clicked pixel's offset from the image centre, multiplied by the pixel size
                // in base units. Example: width 1000 and pixel.X 600 give 100 pixels to the right.
                var xoff = (-imageWidth / 2.0 + pixel.X) * pixelSize.Width.ToBase();
                // Pixel rows count downward, so Y is flipped before centring. Example: height 800
                // and pixel.Y 300 give −400 + 500 = 100 pixels upward.
                var yoff = (-imageHeight / 2.0 + (imageHeight - pixel.Y)) * pixelSize.Height.ToBase();

                // The offsets are added to the current stage coordinates, so the clicked point
                // becomes the new image centre.
                var newPos = new Position(
                    currentStagePosition.X.Value + xoff,
                    currentStagePosition.Y.Value + yoff);

                laMicroscopeManager.MoveToAsync(this, newPos);
            }
            catch (Exception ex)
            {
                Log.WriteException("MoveWithinImage failed: " + ex.Message, "InternalError", "LaLiveImagingSource", ex);
            }
        }
    }
}
