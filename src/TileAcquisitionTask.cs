/*
 * Runs one tiled microscope acquisition for a tile layer through an LA service proxy, and reports
 * each image and the overall progress back to the caller. Execute holds the lock key for the whole
 * run. It waits for the service to go idle, prepares the microscope and computes the grid corners.
 * It then applies the chosen focus strategy and hands the grid to AcquireTilesViaLa. That method
 * subscribes to proxy events, starts one of four acquisition calls and blocks on a shared
 * ManualResetEvent. The event handlers set it on completion, on an error or when a lock is
 * released. Image events are filtered by this task's Guid and by the set of queued tiles; they
 * drive AcquiredImages and Progress.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Types;
using Maps.Common.TilingMath;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

using ErrorEventArgs = Rendario.Applications.Perseus.La.Interfaces.ErrorEventArgs;
using Length = Rendario.Applications.Perseus.Base.Types.Length;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    internal class TileAcquisitionTask : TileHandlerTask, ITileAcquisitionTask
    {
        private readonly ILaServiceProxy proxy;
        private readonly LaMicroscopeManager laMicroscopeManager;
        private readonly IDisposable lockKey;
        /// <summary>
        /// Shared wake-up for AcquireTilesViaLa: it is set by the completion, error and unlock
        /// handlers, and reset before each acquisition starts.
        /// </summary>
        private readonly ManualResetEvent signal = new ManualResetEvent(false);
        private readonly ITileLayer tileLayer;
        /// <summary>
        /// Set only by proxy_TileSetCompleted. If an error or unlock wakes the waiter first, this
        /// stays false, so AcquireTilesViaLa reports failure.
        /// </summary>
        private bool finished;
        /// <summary>
        /// Set by Stop. Execute then returns false even when the tile set completed.
        /// </summary>
        private bool stopped;
        private readonly LaAcquisitionParameters parameters;
        /// <summary>
        /// Identifies this task's acquisition to the proxy. Image and completion events carrying
        /// another Guid are ignored.
        /// </summary>
        private readonly Guid guid = Guid.NewGuid();
        /// <summary>
        /// Null when no Z stack was requested. AcquireTilesViaLa may replace it with a one-plane
        /// stack for time series.
        /// </summary>
        private ZStackInfo zStackInfo;
        private RectangleLength firstTile;
        private RectangleLength lastTile;
        private Position topLeft;
        private Position bottomRight;
        /// <summary>
        /// Column/row pairs of the tiles that were queued when the task was built. Images for other
        /// grid positions are deleted on arrival.
        /// </summary>
        private List<Point> tilesToAcquire;
        private DateTime startTime;
        /// <summary>
        /// Average time per image, measured only during the first time frame. Progress estimates
        /// for time series use it.
        /// </summary>
        private double avgImageTimeMS;
        private bool disposed;

        public TileAcquisitionTask(IDisposable lockKey,
                                   LaMicroscopeManager laMicroscopeManager,
                                   ILaServiceProxy proxy,
                                   object acquisitionParameters,
                                   ITileLayer tileLayer)
        {
            this.tileLayer = tileLayer;
            this.lockKey = lockKey;
            this.laMicroscopeManager = laMicroscopeManager;
            this.proxy = proxy;
            // The caller must pass LaAcquisitionParameters; any other type makes this cast throw
            // InvalidCastException.
            parameters = (LaAcquisitionParameters)acquisitionParameters;
            // The Z-stack return position is read from the microscope's focus here, at
            // construction time, not when Execute runs.
            zStackInfo = GetZStackInfo(laMicroscopeManager, parameters);
            // Totals are fixed now from the tiles queued at construction; tiles queued later are
            // not counted or kept.
            CountTotalImages();

            AcquiredImages = 0;
        }

        public IList<Point> TilesToAcquire => tilesToAcquire.AsReadOnly();

        /// <summary>
        /// Builds the queued-tile list and multiplies it out. For example, 6 queued tiles, 2
        /// channels, 3 planes and 4 time frames give ImagesPerTimeFrame = 36 and TotalImages = 144.
        /// </summary>
        private void CountTotalImages()
        {
            BuildTilesToAcquire();
            int tileCount = tilesToAcquire.Count;
            ImagesPerTimeFrame = tileCount * Channels * Planes;
            TotalImages = tileCount * Channels * Planes * TimeFrames;
        }

        /// <summary>
        /// Walks every tile of the layer and keeps only the queued ones, as (Column, Row) points
        /// that match the indexes used in image events.
        /// </summary>
        private void BuildTilesToAcquire()
        {
            tilesToAcquire = new List<Point>();
            foreach (ITile tile in tileLayer.Tiles)
            {
                if (tile.Queued)
                {
                    tilesToAcquire.Add(new Point(tile.Column, tile.Row));
                }
            }
        }

        public int Planes
        {
            // Without a Z stack each tile contributes one plane.
            get { return zStackInfo != null ? zStackInfo.NbPlanes : 1; }
        }

        public int TimeFrames
        {
            get { return parameters.TimeFrames; }
        }

        public int Channels
        {
            // An empty channel list still counts as one channel, so image totals never become zero
            // because no channels were given.
            get { return parameters.Channels.Count != 0 ? parameters.Channels.Count : 1; }
        }

        public int AcquiredImages { get; private set; }
        public int TotalImages { get; protected set; }
        public int ImagesPerTimeFrame { get; protected set; }

        public bool Execute()
        {
            // lockKey is disposed however Execute exits, including by an exception from any step
            // below.
            using (lockKey)
            {
                bool tiltCorrectionEnabled = false;
                ShadingCorrectionSaveChoice? shadingCorrection = null;

                try
                {
                    // Throws LockedException if the acquisition lock stays held for 10 seconds;
                    // nothing has been changed yet at that point.
                    CheckForIdle();
                    AcquiredImages = 0;
                    startTime = DateTime.Now;

                    // The shading correction is captured before PrepareForAcquisition, so the
                    // finally block can write back the value that was in force beforehand.
                    if (laMicroscopeManager.ShadingCorrectionSupported)
                        shadingCorrection = laMicroscopeManager.CurrentShadingCorrection;

                    laMicroscopeManager.PrepareForAcquisition(tileLayer, lockKey, parameters);

                    // The layer's tile geometry is copied from the prepared microscope before
                    // StagePositioning reads it, so the grid uses the real field width and
                    // resolution.
                    tileLayer.TileHfw = laMicroscopeManager.Hfw;
                    tileLayer.TilePixelWidth = laMicroscopeManager.ResolutionWidth;
                    tileLayer.TilePixelHeight = laMicroscopeManager.ResolutionHeight;

                    StagePositioning stagePositioning = new StagePositioning(
                            tileLayer.Origin.ToPointLength(),
                            tileLayer.Columns,
                            tileLayer.Rows,
                            tileLayer.TileHfw.ToRendarioType(),
                            tileLayer.TileVfw.ToRendarioType(),
                            tileLayer.HorizontalOverlap.ToRendarioPercentage(),
                            tileLayer.VerticalOverlap.ToRendarioPercentage());

                    firstTile = stagePositioning.GetTileArea_IgnoreScanRotation(0, 0);
                    lastTile = stagePositioning.GetTileArea_IgnoreScanRotation(tileLayer.Rows - 1, tileLayer.Columns - 1);

                    topLeft = new Position(firstTile.Left.ToBase(), firstTile.Top.ToBase());
                    // The bottom edge's Y is taken as the last tile's Top minus its Height.
                    bottomRight = new Position(lastTile.Right.ToBase(), lastTile.Top.ToBase() - lastTile.Height.ToBase());

                    // Fixed stores the current focus in the parameters. SingleAutoFocus focuses
                    // once at the layer origin. Interpolated calibrates and enables tilt
                    // correction. Per-tile AutoFocus is decided later, in AcquireTilesViaLa.
                    if (parameters.FocusOption == LaFocusOption.Fixed)
                    {
                        parameters.Focus = laMicroscopeManager.CurrentFocus.ToRendarioType();
                    }
                    else if (parameters.FocusOption == LaFocusOption.SingleAutoFocus)
                    {
                        laMicroscopeManager.MoveTo(lockKey, tileLayer.Origin);
                        RunAutoFocus();
                    }
                    else if (parameters.FocusOption == LaFocusOption.Interpolated)
                    {
                        // Interpolated focus needs all three reference positions. Any missing
                        // point, or a null WDInterpolationData, leaves the count below 3 and
                        // aborts before the microscope state changes.
                        int referencePointCount = 0;
                        if (parameters.WDInterpolationData != null)
                        {
                            if (parameters.WDInterpolationData.Point1Position.HasValue)
                            {
                                referencePointCount++;
                            }
                            if (parameters.WDInterpolationData.Point2Position.HasValue)
                            {
                                referencePointCount++;
                            }
                            if (parameters.WDInterpolationData.Point3Position.HasValue)
                            {
                                referencePointCount++;
                            }
                        }
                        if (referencePointCount < 3)
                        {
                            throw new Exception(
                                "It is not possible to use interpolated focus: Insufficient number of reference points.");
                        }
                        if (!laMicroscopeManager.CorrectTiltSupported)
                        {
                            throw new Exception(
                                "It is not possible to use interpolated focus: Microscope does not support this focus option.");
                        }
                        laMicroscopeManager.CalibrateTilt(parameters.WDInterpolationData);
                        laMicroscopeManager.UseTiltCorrection(true);
                        // Recorded so the finally block turns tilt correction off again even if
                        // acquisition throws.
                        tiltCorrectionEnabled = true;
                    }

                    bool success = AcquireTiles(stagePositioning);
                    // A completed tile set still counts as failure when Stop was called during the
                    // run.
                    return (success && !stopped);
                }
                finally
                {
                    if (tiltCorrectionEnabled)
                    {
                        laMicroscopeManager.UseTiltCorrection(false);
                    }
                    // Restores the shading correction captured at the start, undoing any change
                    // made by preparation or acquisition.
                    if (shadingCorrection.HasValue)
                    {
                        laMicroscopeManager.CurrentShadingCorrection = shadingCorrection.Value;
                    }
                    // Done is raised on every exit path, including exceptions, after the
                    // microscope state has been restored.
                    if (Done != null)
                    {
                        Done(this, EventArgs.Empty);
                    }
                }
            }
        }

        /// <summary>
        /// Selects the configured autofocus channel only when its index is within the available
        /// channels; otherwise the current channel stays. Then autofocus runs once at the current
        /// stage position.
        /// </summary>
        protected void RunAutoFocus()
        {
            if (parameters.AutoFocusChannel >= 0 &&
                parameters.AutoFocusChannel < laMicroscopeManager.AvailableAcquisitionChannels.Count)
            {
                var autoFocusChannel = laMicroscopeManager.AvailableAcquisitionChannels[
                                            parameters.AutoFocusChannel];
                laMicroscopeManager.SetAcquisitionChannel(lockKey, autoFocusChannel);
            }
            laMicroscopeManager.RunAutofocus(lockKey, parameters.AutoFocusStepSize.ToBase());
        }

        /// <summary>
        /// Use LA Client to acquire tiles.  Override to use an private acquisition engine
        /// </summary>
        /// <param name="stagePositioning"></param>
        /// <returns></returns>
        protected virtual bool AcquireTiles(StagePositioning stagePositioning)
        {
            double overlapY = tileLayer.VerticalOverlap;
            double overlapX = tileLayer.HorizontalOverlap;

            int columns = (int) tileLayer.Columns;
            int rows = (int) tileLayer.Rows;

            System.Windows.Point topLeftUm = LaMicroscopeManager.MapsToLa(topLeft);
            System.Windows.Point bottomRightUm = LaMicroscopeManager.MapsToLa(bottomRight);
            return AcquireTilesViaLa(topLeftUm, bottomRightUm, columns, rows, overlapX, overlapY);
        }

        protected virtual bool AcquireTilesViaLa(System.Windows.Point topLeftUm, System.Windows.Point bottomRightUm, int columns, int rows, double overlapX, double overlapY)
        {
            try
            {
                signal.Reset();
                // Handlers are attached before the acquire call is issued, so events raised as
                // soon as the call starts reach this task.
                proxy.AcquisitionLockedChanged += proxy_AcquisitionLockedChanged;
                proxy.MicroscopeLockedChanged += proxy_MicroscopeLockedChanged;
                proxy.ImageAcquired += proxy_ImageAcquired;
                proxy.TileSetCompleted += proxy_TileSetCompleted;
                proxy.ErrorHappened += proxy_ErrorHappened;

                // Per-tile autofocus is requested only for the AutoFocus option and never together
                // with a Z stack. The 4D and 5D calls take no autofocus flag.
                var useAutofocus = parameters.FocusOption == LaFocusOption.AutoFocus;
                if (zStackInfo != null)
                {
                    useAutofocus = false;
                }
                // Without an explicit step size, one is chosen from the objective magnification.
                // The value is only passed to the multichannel and single-channel calls.
                Length stepSize = parameters.AutoFocusStepSize == null
                                  ? DetermineGoodAutoFocusStep()
                                  : parameters.AutoFocusStepSize.ToBase();
                double autofocusStepSizeUm =
                        stepSize.Micrometers;

                List<ProtocolAcquisitionChannel> protocolAcquisitionChannels =
                        CreateProtocolAcquisitionChannels(laMicroscopeManager, parameters.Channels);

                // Branch order: a supported time series uses the 5D call; otherwise channels plus
                // a Z stack use 4D; otherwise channels alone use the multichannel call; an empty
                // channel list uses AcquireTileSet. For example, TimeFrames 1, 2 channels and no Z
                // stack select AcquireMultiChannelTileSet.
                if (parameters.TimeFrames > 1 && laMicroscopeManager.IsTimeSeriesSupported)
                {
                    // The 5D call needs a stack, so a single plane is placed at the current focus,
                    // with the current focus also used as the return position.
                    if (zStackInfo == null)
                    {
                        zStackInfo = new ZStackInfo();
                        zStackInfo.ZStepUm = 10;
                        zStackInfo.ZReturnPositionUm = laMicroscopeManager.CurrentFocus.Micrometers;
                        zStackInfo.ZStartPositionUm = laMicroscopeManager.CurrentFocus.Micrometers;
                        zStackInfo.NbPlanes = 1;
                    }

                    Log.Write(
                            $"Invoking ILaServiceProxy.Acquire5DTileSet({topLeftUm.X}, {topLeftUm.Y}, {bottomRightUm.X}, {bottomRightUm.Y}, {columns}, {rows}, {overlapX}, {overlapY}, {guid}, {zStackInfo}, Channel Count: {protocolAcquisitionChannels.Count}, {parameters.TimeFrames}, {parameters.TimeIntervalMS}",
                            LogSeverity.Info, "Notification", "TileAcquisitionTask");

                    proxy.Acquire5DTileSet(topLeftUm.X,
                                           topLeftUm.Y,
                                           bottomRightUm.X,
                                           bottomRightUm.Y,
                                           columns,
                                           rows,
                                           overlapX,
                                           overlapY,
                                           guid,
                                           zStackInfo,
                                           protocolAcquisitionChannels,
                                           parameters.TimeFrames,
                                           parameters.TimeIntervalMS);
                }
                else if (protocolAcquisitionChannels.Count >= 1 && zStackInfo != null)
                {
                    Log.Write(
                            $"Invoking ILaServiceProxy.Acquire4DTileSet({topLeftUm.X}, {topLeftUm.Y}, {bottomRightUm.X}, {bottomRightUm.Y}, {columns}, {rows}, {overlapX}, {overlapY}, {guid}, {zStackInfo}, Channel Count: {protocolAcquisitionChannels.Count}",
                            LogSeverity.Info, "Notification", "TileAcquisitionTask");

                    proxy.Acquire4DTileSet(topLeftUm.X,
                                           topLeftUm.Y,
                                           bottomRightUm.X,
                                           bottomRightUm.Y,
                                           columns,
                                           rows,
                                           overlapX,
                                           overlapY,
                                           guid,
                                           zStackInfo,
                                           protocolAcquisitionChannels);
                }
                else if (protocolAcquisitionChannels.Count > 0)
                {
                    Log.Write(
                            $"Invoking ILaServiceProxy.AcquireMultiChannelTileSet({topLeftUm.X}, {topLeftUm.Y}, {bottomRightUm.X}, {bottomRightUm.Y}, {columns}, {rows}, {overlapX}, {overlapY}, {guid}, {useAutofocus}, Channel Count: {protocolAcquisitionChannels.Count}",
                            LogSeverity.Info, "Notification", "TileAcquisitionTask");
                    // As in RunAutoFocus, an out-of-range AutoFocusChannel selects no channel.
                    // afProtocolChannel is null when that channel is not among the requested
                    // channels.
                    var afchannel = parameters.AutoFocusChannel >= 0 && parameters.AutoFocusChannel < laMicroscopeManager.AvailableAcquisitionChannels.Count
                                    ? laMicroscopeManager.AvailableAcquisitionChannels[parameters.AutoFocusChannel] : null;
                    // The autofocus channel is matched by name against the protocol channels.
                    ProtocolAcquisitionChannel afProtocolChannel = protocolAcquisitionChannels.FirstOrDefault(chan => afchannel != null && chan.Channel.ChannelName.Equals(afchannel.Name));
                    proxy.AcquireMultiChannelTileSet(topLeftUm.X,
                                                     topLeftUm.Y,
                                                     bottomRightUm.X,
                                                     bottomRightUm.Y,
                                                     columns,
                                                     rows,
                                                     overlapX,
                                                     overlapY,
                                                     guid,
                                                     useAutofocus,
                                                     autofocusStepSizeUm,
                                                     protocolAcquisitionChannels, afProtocolChannel);
                }
                else
                {
                    Log.Write(
                    $"Invoking ILaServiceProxy.AcquireTileSet({topLeftUm.X}, {topLeftUm.Y}, {bottomRightUm.X}, {bottomRightUm.Y}, {columns}, {rows}, {overlapX}, {overlapY}, {guid}, {useAutofocus}",
                    LogSeverity.Info, "Notification", "TileAcquisitionTask");

                    proxy.AcquireTileSet(topLeftUm.X,
                                         topLeftUm.Y,
                                         bottomRightUm.X,
                                         bottomRightUm.Y,
                                         columns,
                                         rows,
                                         overlapX,
                                         overlapY,
                                         guid,
                                         useAutofocus,
                                         autofocusStepSizeUm);
                }

                // Blocks with no timeout until a handler sets the signal: completion, an error or
                // a lock release. Only completion makes the result true.
                signal.WaitOne();
                return finished;
            }
            finally
            {
                // Handlers are detached on every exit, so later proxy events do not reach a task
                // whose acquisition has ended.
                proxy.AcquisitionLockedChanged -= proxy_AcquisitionLockedChanged;
                proxy.MicroscopeLockedChanged -= proxy_MicroscopeLockedChanged;
                proxy.ImageAcquired -= proxy_ImageAcquired;
                proxy.TileSetCompleted -= proxy_TileSetCompleted;
                proxy.ErrorHappened -= proxy_ErrorHappened;
            }
        }

        /// <summary>
        /// Builds one protocol entry for each requested channel, in the order requested. Exposure,
        /// intensity and, where supported, contrast enhancement are copied from the microscope's
        /// matching channel.
        /// </summary>
        internal static List<ProtocolAcquisitionChannel> CreateProtocolAcquisitionChannels(
                ILaMicroscopeManager laMicroscopeManager, IList<ChannelParameters> channelParametersList)
        {
            List<ProtocolAcquisitionChannel> protocolList = new List<ProtocolAcquisitionChannel>();
            foreach (ChannelParameters param in channelParametersList)
            {
                ProtocolAcquisitionChannel protocol = new ProtocolAcquisitionChannel();
                // Throws ArgumentException when a requested channel name is not among the
                // available channels, so one unknown name fails the whole list.
                LaAcquisitionChannel acquisitionChannel = GetAcquisitionChannel(laMicroscopeManager, param.Name);
                protocol.Channel = acquisitionChannel.AcquisitionChannel;
                protocol.ExposureTimeMs = acquisitionChannel.Exposure.GetValue(TimeUnit.MilliSeconds);
                protocol.IntensityPercent = acquisitionChannel.Intensity.ToDoubleLaPercent();
                // Contrast enhancement is set only for channels that report CanTLContrast; others
                // keep the protocol's default.
                if (acquisitionChannel.CanTLContrast)
                {
                    protocol.ContrastEnhancement =
                        LaMicroscopeManager.MapsToLa(acquisitionChannel.ContrastEnhancementMethod);
                }
                protocolList.Add(protocol);
            }
            return protocolList;
        }

        /// <summary>
        /// This handler does not filter by Guid, so any error from the proxy ends the wait, with
        /// finished still false.
        /// </summary>
        private void proxy_ErrorHappened(object sender, ErrorEventArgs e)
        {
            Log.Write("TileAcquisitionTask: ErrorHappened: " + e.ErrorDescr, LogSeverity.Error, "InternalError", "TileAcquisitionTask");
            ErrorString = e.ErrorDescr;
            signal.Set();
        }

        /// <summary>
        /// If the acquisition was unsuccessful, this string will display the error, otherwise it will display no value.
        /// </summary>
        public string ErrorString { get; private set; }

        /// <summary>
        /// Picks a coarser step for lower magnification: 50 µm below 10x, 10 µm from 10x up to
        /// below 40x, and 5 µm from 40x. For example "20/0.4" gives 10 µm. A non-numeric prefix
        /// makes double.Parse throw FormatException.
        /// </summary>
        private Length DetermineGoodAutoFocusStep()
        {
            // The magnification is the text before the first '/', read as a number such as 2.5.
            string magNumber = parameters.ObjectiveMagnification.Split('/')[0]; // Format = 5/0.14 for example
            double mag = double.Parse(magNumber, System.Globalization.CultureInfo.InvariantCulture);
            int stepSizeUm = 50;
            if (mag >= 40)
            {
                stepSizeUm = 5;
            }
            else if (mag >= 10)
            {
                stepSizeUm = 10;
            }
            return Length.FromMicrometers(stepSizeUm);
        }

        /// <summary>
        /// Waits up to 10 seconds for the acquisition lock to be released by any owner. The handler
        /// is attached before the lock is queried, and AutoResetEvent keeps a Set that arrives
        /// before WaitOne, so an unlock in between is not lost.
        /// </summary>
        protected void CheckForIdle()
        {
            AutoResetEvent lockSignal = new AutoResetEvent(false);
            EventHandler<AcquisitionLockedEventArgs> lockedChangedEventHandler = (o, e) =>
            {
                if (!e.AcquisitionLockInfo.IsLocked)
                {
                    lockSignal.Set();
                }
            };
            try
            {
                proxy.AcquisitionLockedChanged += lockedChangedEventHandler;
                // When the lock is not held, no wait happens at all.
                if ((proxy.GetAcquisitionLocked().IsLocked) && !lockSignal.WaitOne(TimeSpan.FromSeconds(10)))
                {
                    throw new LockedException();
                }
            }
            finally
            {
                proxy.AcquisitionLockedChanged -= lockedChangedEventHandler;
            }
        }

        /// <summary>
        /// Returns null for ZStackOption.None. Otherwise Spacing and FocusStart must both be given,
        /// or ArgumentException is thrown; the stack starts at FocusStart and returns to the focus
        /// current at call time.
        /// </summary>
        internal static ZStackInfo GetZStackInfo(ILaMicroscopeManager laMicroscopeManager, LaAcquisitionParameters parameters)
        {
            ZStackInfo zStackInfo = null;
            if (parameters.ZStackOption != ZStackOption.None)
            {
                zStackInfo = new ZStackInfo();
                if (parameters.Spacing == null)
                {
                    throw new ArgumentException("Spacing not provided.");
                }
                zStackInfo.ZStepUm = parameters.Spacing.GetValue(LinearUnit.Micrometers);
                zStackInfo.ZReturnPositionUm = laMicroscopeManager.CurrentFocus.Micrometers;
                if (parameters.FocusStart == null)
                {
                    throw new ArgumentException(
                            "Absolute Z-Stack requires FocusStart position.");
                }
                zStackInfo.ZStartPositionUm = parameters.FocusStart.GetValue(LinearUnit.Micrometers);
                zStackInfo.NbPlanes = parameters.NumberOfPlanes;
            }
            return zStackInfo;
        }

        /// <summary>
        /// Linear search by exact name over the available channels. Throws ArgumentException when
        /// there is no match.
        /// </summary>
        private static LaAcquisitionChannel GetAcquisitionChannel(ILaMicroscopeManager laMicroscopeManager,
                                                                  string name)
        {
            foreach (LaAcquisitionChannel channelInfo in laMicroscopeManager.AvailableAcquisitionChannels)
            {
                if (channelInfo.Name.Equals(name))
                {
                    return channelInfo;
                }
            }
            throw new ArgumentException();
        }

        /// <summary>
        /// Only an unlock of the Maps-owned acquisition lock wakes the waiter. If completion has
        /// not arrived by then, the acquisition is reported as failed.
        /// </summary>
        private void proxy_AcquisitionLockedChanged(object sender, AcquisitionLockedEventArgs e)
        {
            if (e.AcquisitionLockInfo.Owner == LaMicroscopeManager.MapsLockName &&
                !e.AcquisitionLockInfo.IsLocked)
            {
                Log.Write("TileAcquisitionTask: acquisition unlocked: " + guid, LogSeverity.Debug, "Developer1", "TileAcquisitionTask");
                signal.Set();
            }
        }

        /// <summary>
        /// Marks the run as stopped before asking the proxy to stop, so Execute returns false
        /// whatever the completion outcome.
        /// </summary>
        public void Stop()
        {
            stopped = true;
            proxy.StopAcquisition();
            Log.Write("TileAcquisitionTask: stopped: " + guid, LogSeverity.Debug, "Developer1", "TileAcquisitionTask");
        }

        /// <summary>
        /// Same rule as the acquisition-lock handler, applied to the microscope lock.
        /// </summary>
        private void proxy_MicroscopeLockedChanged(object sender, MicroscopeLockedEventArgs e)
        {
            if (e.MicroscopeLockInfo.Owner == LaMicroscopeManager.MapsLockName &&
                !e.MicroscopeLockInfo.IsLocked)
            {
                Log.Write("TileAcquisitionTask: microscope unlocked: " + guid, LogSeverity.Debug, "Developer1", "TileAcquisitionTask");
                signal.Set();
            }
        }

        /// <summary>
        /// The base-class completion notification runs before finished is set and the waiter
        /// released.
        /// </summary>
        private void proxy_TileSetCompleted(object sender, TileSetCompletedEventArgs e)
        {
            if (guid.Equals(e.Guid))
            {
                Log.Write("TileAcquisitionTask: TileSetCompleted: " + guid, LogSeverity.Debug, "Developer1", "TileAcquisitionTask");
                OnAcquisitionCompleted();
                finished = true;
                signal.Set();
            }
        }

        /// <summary>
        /// Ignores images from other acquisitions. Images at grid positions that were not queued
        /// are deleted from disk and not counted, unless sparse tiles go through the private
        /// engine.
        /// </summary>
        private void proxy_ImageAcquired(object sender, ImageAcquiredEventArgs e)
        {
            if (guid.Equals(e.Guid))
            {
                if (tilesToAcquire.Contains(new Point(e.Indexes.Column, e.Indexes.Row)) || LaMicroscopeManager.SparseTilesViaPrivateEngine)
                {
                    Log.Write("TileAcquisitionTask: ImageAcquired: " + guid + " " + e.FilePath, LogSeverity.Debug, "Developer1", "TileAcquisitionTask");
                    // The stage position reported by LA is converted back to Maps coordinates
                    // before it is forwarded.
                    Position stagePosition = LaMicroscopeManager.LaToMaps(e.Position.StagePosition);
                    TileAcquiredEventArgs tileAcquiredEvent = new TileAcquiredEventArgs
                    {
                        TileLayerGuid = tileLayer.Guid,
                        FilePath = e.FilePath,
                        PixelMax = e.MaxPixelValue,
                        PixelMin = e.MinPixelValue,
                        StagePosition = stagePosition,
                        Column = e.Indexes.Column,
                        Row = e.Indexes.Row,
                        Channel = e.Indexes.Channel,
                        Plane = e.Indexes.Plane,
                        TimeFrame = e.Indexes.TimePoint
                    };
                    OnTileAcquired(tileAcquiredEvent);
                    // The count only advances for forwarded images, so Progress reaches 1 when
                    // every queued image has arrived.
                    AcquiredImages++;
 
                    UpdateProgress();
                }
                else
                {
                    System.IO.File.Delete(e.FilePath);
                }
            }
        }

        /// <summary>
        /// For time series, progress is time-based when frames are separated by waiting. While
        /// AcquiredImages is below ImagesPerTimeFrame the integer quotient is 0, so the average is
        /// refreshed only during the first frame. Example: 200 ms per image and 10 images per frame
        /// give a 2000 ms frame; with a 60000 ms interval and 5 frames the span is 242000 ms, so
        /// 121000 ms elapsed reports 0.5.
        /// </summary>
        private void UpdateProgress()
        {
            if (parameters.TimeFrames > 1)
            {
                try
                {
                    DateTime now = DateTime.Now;
                    TimeSpan timespan = now - startTime;
                    double elapsedMS = timespan.TotalMilliseconds;
                    if (AcquiredImages / ImagesPerTimeFrame < 1)
                    {
                        avgImageTimeMS = elapsedMS / AcquiredImages;
                    }
                    double timeFrameTimeMS = avgImageTimeMS * ImagesPerTimeFrame;
                    // When one frame takes longer than the interval, frames run back to back and
                    // the image count gives a better measure.
                    if (timeFrameTimeMS > parameters.TimeIntervalMS)
                    {
                        UpdateProgressAsFunctionofTotalImages();
                    }
                    else
                    {
                        double timeSpanMS = (parameters.TimeIntervalMS * (parameters.TimeFrames - 1)) +
                                            timeFrameTimeMS;
                        Progress = Math.Min(elapsedMS/timeSpanMS, 1.0);
                    }
                }
                catch (Exception e)
                {
                    Log.WriteException("Exeption in progress calculation of time series", "InternalError", "TileAcquisitionTask", e);
                    UpdateProgressAsFunctionofTotalImages();
                }
            }
            else
            {
                UpdateProgressAsFunctionofTotalImages();
            }
        }

        private void UpdateProgressAsFunctionofTotalImages()
        {
            Progress = (double) AcquiredImages/TotalImages;
        }

        public Guid Guid
        {
            get { return guid; }
        }

        public event EventHandler Done;

        /// <summary>
        /// Counts images per tile from the tile layer's own planes, channel definitions and time
        /// frames, not from this task's Planes and Channels values.
        /// </summary>
        protected override int GetImageCountPerTile(Guid tileLayerGuid)
        {
            return (int) (tileLayer.Planes*tileLayer.ChannelDefinitions.Count*tileLayer.TimeFrames);
        }

        /// <summary>
        /// The disposed flag makes repeated calls harmless. lockKey is not disposed here; Execute
        /// releases it.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Managed resources, here only the signal, are released only on an explicit Dispose and
        /// never from the finalizer.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                signal.Dispose();
            }
        }

        ~TileAcquisitionTask()
        {
            OnDispose(false);
        }
    }
}
