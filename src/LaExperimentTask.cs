/*
 * Follows one running experiment's images and reports each as an acquired tile. The constructor
 * computes the expected image total from the layers and subscribes to the lock watcher; Execute
 * subscribes to the proxy's ImageAcquired event. Each image whose Guid matches the experiment
 * updates its channel's display settings, raises OnTileAcquired against the layer at the image's
 * file index, and advances Progress. Release of the lock unsubscribes and signals completion.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Applications.Perseus.Plugin.LA.Manager;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Manager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
	public class LaExperimentTask : TileHandlerTask, ITileAcquisitionTask
	{
		private readonly ILaMicroscopeManager laMicroscopeManager;
		/// <summary>
		/// Guid of the microscope experiment, used to ignore images from other experiments.
		/// </summary>
		private Guid experimentGuid;
		private readonly IList<ITileLayer> tileLayers;

		/// <summary>
		/// This task's own Guid, distinct from the experiment Guid.
		/// </summary>
		private readonly Guid guid = Guid.NewGuid();

		public LaExperimentTask(Guid experimentGuid, IList<ITileLayer> tileLayers, ILaMicroscopeManager laMicroscopeManager, LockWatcher lockWatcher)
		{
			this.tileLayers = tileLayers;
			this.experimentGuid = experimentGuid;
			lockWatcher.LockReleased += lockWatcher_LockReleased;

			this.laMicroscopeManager = laMicroscopeManager;

			this.AcquiredImages = 0;
			foreach (var layer in tileLayers)
			{
				// E.g. a layer of 3 rows, 4 columns, 2 channels, 5 planes and 1 time frame expects
				// 3 × 4 × 2 × 5 × 1 = 120 images, summed over all layers.
				this.TotalImages += (int)(layer.Rows * layer.Columns * layer.ChannelDefinitions.Count * layer.Planes * layer.TimeFrames);
			}
		}

		public IList<ITileLayer> TileLayers
		{
			get { return this.tileLayers; }
		}

		public Guid Guid
		{
			get { return this.guid; }
		}

		public bool Execute()
		{
			this.laMicroscopeManager.MicroscopeProxy.ImageAcquired += MicroscopeProxy_ImageAcquired;
			// Only subscribes; acquisition itself is driven by the microscope and Execute reports
			// false.
			return false;
		}

		private void lockWatcher_LockReleased(object sender, EventArgs e)
		{
			// The image handler is removed only while the manager is connected; completion is
			// reported either way.
			if (this.laMicroscopeManager.IsConnected)
			{
				this.laMicroscopeManager.MicroscopeProxy.ImageAcquired -= MicroscopeProxy_ImageAcquired;
			}

			this.OnAcquisitionCompleted();
		}

		void MicroscopeProxy_ImageAcquired(object sender, ImageAcquiredEventArgs e)
		{
			try
			{
				// make sure its our experiment
				if (this.experimentGuid.Equals(e.Guid))
				{
					Log.Write("LaExperimentTask: ImageAcquired: " + this.experimentGuid + " " + e.FilePath, LogSeverity.Debug, "Developer1", "LaExperimentTask");

					// update layers color
					if (e.ChannelDescr != null)
					{
						// File index selects the layer and channel index its channel definition,
						// in the order the layers were passed in.
						var dc = this.tileLayers[e.Indexes.FileIndex].ChannelDefinitions[e.Indexes.Channel];
						dc.DisplayName = e.ChannelDescr.ChannelName;
						dc.DisplayColor = e.ChannelDescr.ChannelColor;
						dc.IntensityColor = e.ChannelDescr.ChannelColor;
						if (e.ChannelDescr.IsTransmittedLight)
						{
							// A gray transmitted-light channel gets a transparent intensity
							// colour, and transmitted light is drawn non-additively.
							if (dc.IntensityColor.Equals(Colors.Gray))
							{
								dc.IntensityColor = Colors.Transparent;
							}
						}
						dc.IsAdditive = !e.ChannelDescr.IsTransmittedLight;
					}

					// Stage position arrives in LA coordinates and is converted to Maps
					// coordinates like the layer centres.
					var position = LaMicroscopeManager.LaToMaps(e.Position.StagePosition);

					// fire OnTileAcquired
					var args = new TileAcquiredEventArgs
					{
						FilePath = e.FilePath,
						PixelMax = e.MaxPixelValue,
						PixelMin = e.MinPixelValue,
						StagePosition = position,
						Column = e.Indexes.Column,
						Row = e.Indexes.Row,
						Channel = e.Indexes.Channel,
						Plane = e.Indexes.Plane,
						TimeFrame = e.Indexes.TimePoint,
						TileLayerGuid = this.tileLayers[e.Indexes.FileIndex].Guid
					};
					this.OnTileAcquired(args);

					this.AcquiredImages++;
					// E.g. 30 of 120 images gives a progress of 0.25.
					this.Progress = (double)this.AcquiredImages / this.TotalImages;
				}
			}
			catch (Exception ex)
			{
				// Exceptions are only logged, so one failing image does not stop handling of later
				// ones.
				Log.WriteException(ex.Message, "InternalError", "LaExperimentHandler", ex);
			}
		}

		public event EventHandler Done;

		protected void OnDone()
		{
			if (this.Done != null)
			{
				this.Done(this, EventArgs.Empty);
			}
		}

		public void Stop()
		{
			this.laMicroscopeManager.MicroscopeProxy.StopAcquisition();
			Log.Write("TileExperimentTask: stopping: " + this.guid, LogSeverity.Debug, "Developer1", "TileExperimentTask");
		}

		public int Planes
		{
			// Planes and TimeFrames report the first layer only and need at least one layer.
			get { return (int)this.tileLayers[0].Planes; }
		}

		public int TimeFrames
		{
			get { return (int)this.tileLayers[0].TimeFrames; }
		}

		public int AcquiredImages { get; private set; }

		public int TotalImages { get; private set; }

		public string ErrorString { get; private set; }
		
		protected override int GetImageCountPerTile(Guid tileLayerGuid)
		{
			// First throws when no layer has the given Guid.
			var tileLayer = this.tileLayers.First(layer => layer.Guid.Equals(tileLayerGuid));
			// Images per tile exclude rows and columns, e.g. 2 channels × 5 planes × 1 time frame
			// gives 10.
			return (int)(tileLayer.ChannelDefinitions.Count * tileLayer.Planes * tileLayer.TimeFrames);
		}
	}
}
