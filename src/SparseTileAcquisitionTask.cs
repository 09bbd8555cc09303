/*
 * Acquires a sparse set of tiles by asking LA for a separate one-tile scan over each tile's
 * bounds. The total image count is fixed in the constructor from the tile list and the channel,
 * plane and time-frame counts. AcquireTiles walks TilesToAcquire and records the tile in progress
 * in currentColumn and currentRow. OnTileAcquired then writes that tile into each result before
 * passing it to the base class.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Types;
using Maps.Common.TilingMath;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using System;
using System.Drawing;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
	class SparseTileAcquisitionTask : TileAcquisitionTask
	{
		private readonly IDisposable lockKey;
	    private readonly LaMicroscopeManager laMicroscopeManager;
	    private ILaServiceProxy microscope;
	    private LaAcquisitionParameters parameters;
	    private readonly ITileLayer tileLayer;
	    /// <summary>
	    /// These are set from the point being acquired, with X as the column and Y as the row, and
	    /// are kept between steps so OnTileAcquired can read them.
	    /// </summary>
	    private int currentColumn;
		private int currentRow;

        public SparseTileAcquisitionTask(
            IDisposable lockKey, LaMicroscopeManager laMicroscopeManager, ILaServiceProxy microscope,
            IAcquisitionParameters acquisitionParameters, ITileLayer tileLayer)
            : base(lockKey, laMicroscopeManager, microscope, acquisitionParameters, tileLayer)
        {
            this.lockKey = lockKey;
            this.laMicroscopeManager = laMicroscopeManager;
            this.microscope = microscope;
            this.parameters = (LaAcquisitionParameters)acquisitionParameters;
            this.tileLayer = tileLayer;
            CountTotalImages();
		}

		private void CountTotalImages()
		{
			int tiles = TilesToAcquire.Count;
			// E.g. 5 tiles with 2 channels, 1 plane and 3 time frames give 30 images.
			TotalImages = tiles * Channels * Planes * TimeFrames;
		}

		protected override bool AcquireTiles(StagePositioning stagePositioning)
		{
			try
			{
				double verticalOverlap = tileLayer.VerticalOverlap;
			    double horizontalOverlap = tileLayer.HorizontalOverlap;
				foreach (System.Drawing.Point point in TilesToAcquire)
				{
					CheckForIdle();

					currentColumn = point.X;
					currentRow = point.Y;
					// Row is passed before column here, the reverse of the point's X and Y order.
					RectangleLength area = stagePositioning.GetTileArea_IgnoreScanRotation((uint)currentRow, (uint)currentColumn);
					Position mapPositionTopLeft = new Position(area.Left.ToBase(), area.Top.ToBase(), null, null, null, null);
					// The bottom edge is the top minus the height, so Y grows upward in Maps
					// coordinates, while the right X comes straight from the area.
					Position mapPositionBottomRight = new Position(area.Right.ToBase(), area.Top.ToBase() - area.Height.ToBase(), null, null, null, null);
				    System.Windows.Point laTopLeft = LaMicroscopeManager.MapsToLa(mapPositionTopLeft);
				    System.Windows.Point laBottomRight = LaMicroscopeManager.MapsToLa(mapPositionBottomRight);

                    // Each tile is requested as a 1 by 1 LA grid over its own corners, still with
                    // the layer's overlaps. A false result skips the remaining tiles and is
                    // returned to the caller.
                    if (!AcquireTilesViaLa(laTopLeft, laBottomRight, 1, 1, horizontalOverlap, verticalOverlap))
                    {
                        return false;
                    }
                }
			}
			catch (Exception e)
			{
				// Exceptions are logged here and rethrown unchanged.
				Log.WriteException("Exception in SparseTileAcquisitionTask", "InternalError", "SparseTileAcquisitionTask", e);
				throw;
			}
			return true;
		}

		protected override void OnTileAcquired(TileAcquiredEventArgs args)
		{
			// Replaces the event's row and column with the tile the loop is on, which assumes each
			// result arrives before the loop moves to the next tile.
			args.Row = currentRow;
			args.Column = currentColumn;
			base.OnTileAcquired(args);
		}

		private void MoveToTile(StagePositioning stagePositioning, System.Windows.Point point)
		{
			RectangleLength tile = stagePositioning.GetTileArea_IgnoreScanRotation((uint)point.Y, (uint)point.X);
			Position pos =
			new Position(
				tile.Left.ToBase() + tile.Width.ToBase() / 2,
				tile.Top.ToBase() - tile.Height.ToBase() / 2,
				null,
				default(Angle?), default(Angle?), default(Angle?));
			laMicroscopeManager.MoveTo(lockKey, pos);
		}

		private void ImageAcquired(ImageAcquiredEventArgs e)
		{
			Log.Write("SparseTileAcquisitionTask: ImageAcquired: " + e.Guid + " " + e.FilePath, LogSeverity.Debug, "Developer1", "SparseTileAcquisitionTask");
			Position stagePosition = LaMicroscopeManager.LaToMaps(e.Position.StagePosition);
			var args = new TileAcquiredEventArgs
			{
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

			OnTileAcquired(args);
		}
	}
}
