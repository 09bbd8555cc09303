/*
 * Sends the microscope service one timing validation request for a tile set, covering positions, z
 * planes, channels and time frames. The constructor subscribes to the service's time-interval
 * updates, which overwrite TimeIntervalMS on the shared parameters object. It also subscribes to
 * the lock watcher's release, which removes both handlers and raises Done. Execute converts the
 * outer corners of the layer's tile grid into LA coordinates and sends the request tagged with
 * this task's Guid.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Types;
using Maps.Plugins.Interfaces;
using Maps.Common.TilingMath;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    public class ValidationTask : ITask
    {
        private readonly LockWatcher lockWatcher;
        private readonly LaMicroscopeManager laMicroscopeManager;
        private readonly La.Client.ILaServiceProxy microscope;
        private readonly LaAcquisitionParameters parameters;
        private readonly ITileLayer tileLayer;
        private readonly Guid taskGuid = Guid.NewGuid();

        /// <summary>
        /// Leaves every dependency null, so only Guid and Done can be used on an instance built
        /// this way.
        /// </summary>
        public ValidationTask()
        {
        }

        public ValidationTask(LockWatcher lockWatcher, LaMicroscopeManager laMicroscopeManager, La.Client.ILaServiceProxy microscope, ITileLayer tileLayer, LaAcquisitionParameters parameters)
        {
            this.lockWatcher = lockWatcher;
            this.laMicroscopeManager = laMicroscopeManager;
            this.microscope = microscope;
            this.tileLayer = tileLayer;
            this.parameters = parameters;
            // These subscriptions keep the task reachable from the proxy and watcher until Cleanup
            // removes them.
            microscope.TimeIntervalUpdated += microscope_TimeIntervalUpdated;
            lockWatcher.LockReleased += lockWatcher_LockReleased;
        }

        void lockWatcher_LockReleased(object sender, EventArgs e)
        {
            Cleanup();
            OnDone();
        }

        void microscope_TimeIntervalUpdated(double timeMs)
        {
            // Writes into the caller's parameters object rather than a copy, so anyone holding it
            // sees the new interval.
            parameters.TimeIntervalMS = timeMs;
        }

        public void Execute()
        {
            List<Rendario.Applications.Perseus.La.Interfaces.ProtocolAcquisitionChannel> protocolAcquisitionChannels = TileAcquisitionTask.CreateProtocolAcquisitionChannels(laMicroscopeManager, parameters.Channels);

            La.Interfaces.ZStackInfo zStackInfo = TileAcquisitionTask.GetZStackInfo(laMicroscopeManager, parameters);
            // If no z-stack info is returned, one plane is sent at the current focus, with the
            // start and return positions both at that focus.
            if(zStackInfo == null)
            {
                zStackInfo = new La.Interfaces.ZStackInfo();
                zStackInfo.ZStepUm = 10;
                zStackInfo.ZReturnPositionUm = laMicroscopeManager.CurrentFocus.Micrometers;
                zStackInfo.ZStartPositionUm = laMicroscopeManager.CurrentFocus.Micrometers;
                zStackInfo.NbPlanes = 1;
            }
            
            
            var stagePositioning = new StagePositioning(tileLayer.Origin.ToPointLength(), tileLayer.Columns, tileLayer.Rows, tileLayer.TileHfw.ToRendarioType(), tileLayer.TileVfw.ToRendarioType(), tileLayer.HorizontalOverlap.ToRendarioPercentage(), tileLayer.VerticalOverlap.ToRendarioPercentage(), false, PointD.NULL, PointD.NULL, null);
            // Tile (0,0) supplies the left and top edges of the whole grid.
            RectangleLength upperLeft = stagePositioning.GetTileArea_IgnoreScanRotation(0, 0);

            // The subtractions assume at least one row and column; with zero, the index wraps round to
            // uint.MaxValue.
            RectangleLength lowerRight = stagePositioning.GetTileArea_IgnoreScanRotation(tileLayer.Rows - 1, tileLayer.Columns - 1);

            Base.Types.Position ulPos = new Base.Types.Position(upperLeft.Left.ToBase(), upperLeft.Top.ToBase());
            // The bottom-right corner is the last tile's right edge, with its top minus its
            // height; for example, a top of 500 and a height of 200 give 300.
            Base.Types.Position drPos = new Base.Types.Position(lowerRight.Right.ToBase(), lowerRight.Top.ToBase() - lowerRight.Height.ToBase());

            // Both corners are converted from layer coordinates into the LA service's frame before
            // they are sent.
            System.Windows.Point topLeftUm = LaMicroscopeManager.MapsToLa(ulPos);
            System.Windows.Point bottomRightUm = LaMicroscopeManager.MapsToLa(drPos);

            double vOverlap = tileLayer.VerticalOverlap;
            double hOverlap = tileLayer.HorizontalOverlap;
            // The layer's counts are unsigned and are cast to int for the proxy call.
            int columns = (int) tileLayer.Columns;
            int rows = (int) tileLayer.Rows;

            // The request goes through the manager's MicroscopeProxy, not the microscope field,
            // and carries taskGuid as its identifier.
            laMicroscopeManager.MicroscopeProxy.Validate5DTileSetTiming(topLeftUm.X, topLeftUm.Y, bottomRightUm.X, bottomRightUm.Y, columns, rows, hOverlap, vOverlap, taskGuid, zStackInfo, protocolAcquisitionChannels, parameters.TimeFrames, parameters.TimeIntervalMS);
        }

        private void Cleanup()
        {
            // The time-interval handler is removed only while the manager reports a connection.
            // The lock handler is always removed, so a later release cannot raise Done again
            // through this subscription.
            if (laMicroscopeManager.IsConnected)
            {
                microscope.TimeIntervalUpdated -= microscope_TimeIntervalUpdated;
            }
            lockWatcher.LockReleased -= lockWatcher_LockReleased;
        }

        #region ITask Members

        public Guid Guid
        {
            get { return taskGuid; }
        }

        #region Done

        public event EventHandler Done;

        protected void OnDone()
        {
            if(Done != null)
            {
                Done(this, EventArgs.Empty);
            }
        }

        #endregion

        #endregion
    }
}
