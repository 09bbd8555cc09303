/*
 * Runs a predefined microscope experiment as an acquisition job and turns its definition into tile
 * layers. StartInternal takes a system lock, subscribes to the proxy's ExperimentDefined event,
 * starts a 15-second timeout and asks the microscope manager, on a thread-pool thread, to execute
 * the experiment named by the job. The definition event, the timeout and a start exception each
 * stop the timer and unsubscribe that handler. When the definition arrives, one locked, selected
 * tile layer is built per file dimension and handed, with the lock watcher, to an LaExperimentTask
 * that listens for images. Release of the lock completes the job, and Cleanup releases it and
 * unlocks the layers.
 */
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Applications.Perseus.La.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.PerseusBase;
using Maps.Common.Services.ServiceContainer;
using Maps.Common.Utils.Logging;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
	public class LaExperimentAcquisitionEngine : LaAcquisitionEngineBase, IDisposable
	{
		#region Private Members

		/// <summary>
		/// Fixed identity of this engine, returned by EngineGuid.
		/// </summary>
		private static readonly Guid engineGuid = new Guid("{9C8FB39C-F42C-4DD6-B643-BDC54A74D29B}");
		private readonly ITileLayerManager expTileLayerManager;

		/// <summary>
		/// Bounds the wait between starting the experiment and receiving its definition; Elapsed
		/// runs on a thread-pool thread.
		/// </summary>
		private readonly System.Timers.Timer timeoutTimer;
		private ISelectionService selectionService;
		private readonly IHistogramService histogramService;
		/// <summary>
		/// Assigned in StartInternal; Cleanup calls Release on it, so Cleanup expects StartInternal
		/// to have run.
		/// </summary>
		private LockWatcher lockWatcher;

		#endregion

		#region Construction
		public LaExperimentAcquisitionEngine(ILaMicroscopeManager laMicroscopeManager, IServiceFactory serviceFactory, ITileLayerManager expTileLayerManager, IPluginDescriptor desc)
			: base(laMicroscopeManager, serviceFactory, desc)
		{
			this.histogramService = serviceFactory.GetService<IHistogramService>();
			this.selectionService = serviceFactory.GetService<ISelectionService>();
			this.expTileLayerManager = expTileLayerManager;
			
			// 15 seconds gives an interval of 15000 ms.
			this.timeoutTimer = new System.Timers.Timer(TimeSpan.FromSeconds(15).TotalMilliseconds);
			timeoutTimer.Elapsed += timeoutTimer_Elapsed;
		}

		#endregion

		#region Private methods

		private void timeoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// System.Timers.Timer repeats by default, so it is stopped first to raise the timeout
			// error once.
			this.timeoutTimer.Stop();
			// Unsubscribing keeps a late definition from creating layers after the job has already
			// failed.
			LaMicroscopeManager.MicroscopeProxy.ExperimentDefined -= MicroscopeProxy_ExperimentDefined;
			this.OnError(new TimeoutException("Timeout waiting for experiment to start."));
		}

		protected override void Cleanup()
		{
			this.lockWatcher.Release();
			if (this.Task != null)
			{
				foreach (ITileLayer layer in ((LaExperimentTask)this.Task).TileLayers)
				{
					// Layers are set to None while acquiring; this gives back moving, moving on
					// the canvas and deleting once the job ends.
					layer.Permissions = LayerPermission.MoveOnCanvas | LayerPermission.Move | LayerPermission.Delete;
				}
			}
			base.Cleanup();
		}

		private LaExperimentAcquisitionJob ExperimentJob
		{
			get { return CurrentJob as LaExperimentAcquisitionJob; }
		}

		public override bool CanServeJob(IJob job)
		{
			return job is LaExperimentAcquisitionJob;
		}

		/// <summary>
		/// No extra prerequisites: errorTuple is always null and the result equals CanServeJob.
		/// </summary>
		public override bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
		{
			errorTuple = null;
			return this.CanServeJob(job);
		}

		public override Guid EngineGuid
		{
			get { return engineGuid; }
		}

		public override bool SupportsStop
		{
			get { return true; }
		}

		protected override void StartInternal()
		{
			// The lock is taken before subscribing and starting, and the same watcher is later
			// passed to the task so both react to its release.
			this.lockWatcher = AcquisitionLockWatcher.Lock(LaMicroscopeManager.MicroscopeProxy, ServiceFactory.GetService<ISystemLockService>());
			this.lockWatcher.LockReleased += lockWatcher_LockReleased;

			LaMicroscopeManager.MicroscopeProxy.ExperimentDefined += MicroscopeProxy_ExperimentDefined;
			// The timer starts before the work item is queued, so the 15 s also covers the time
			// ExecutePredefinedExperiment takes.
			timeoutTimer.Start();
			// Queued so StartInternal returns without waiting on the microscope; the job's
			// experiment name is read on the worker thread.
			ThreadPool.QueueUserWorkItem(o => this.StartExperiment(this.ExperimentJob.ExperimentName));
		}

		private void StartExperiment(string experimentName)
		{
			try
			{
				LaMicroscopeManager.ExecutePredefinedExperiment(experimentName);
			}
			catch (Exception ex)
			{
				// On a start failure the timer and the definition handler are removed, so neither
				// a timeout nor a definition follows the reported error.
				this.timeoutTimer.Stop();
				LaMicroscopeManager.MicroscopeProxy.ExperimentDefined -= this.MicroscopeProxy_ExperimentDefined;
				Log.WriteException(string.Format("Exception starting experiment: {0}", experimentName), "InternalError", "LaExperimentAcquisitionEngine", ex);
				this.OnError(ex);
			}
		}

		private void lockWatcher_LockReleased(object sender, EventArgs e)
		{
			// A release before any definition has created a task does not complete the job.
			if (this.Task != null)
			{
				this.OnCompleted();
			}
		}

		private void MicroscopeProxy_ExperimentDefined(object sender, ExperimentDefinitionEventArgs e)
		{
			try
			{
				// Stopping the timer and unsubscribing first means a second definition event is
				// not handled by this engine.
				this.timeoutTimer.Stop();
				LaMicroscopeManager.MicroscopeProxy.ExperimentDefined -= this.MicroscopeProxy_ExperimentDefined;
				var layerManagerSrv = ServiceFactory.GetService<ILayersManagerService>();

				var layers = new List<ITileLayer>(e.FileDimensions.Count);
				foreach (var dim in e.FileDimensions)
				{
					// The stage position is the centre of the file's rectangle in LA coordinates,
					// e.g. X1 = 0, X2 = 1000 gives 500, converted to Maps coordinates.
					var stagePosition = Rendario.Applications.Perseus.Plugin.LA.Manager.LaMicroscopeManager.LaToMaps(new System.Windows.Point((dim.X1 + dim.X2) / 2, (dim.Y1 + dim.Y2) / 2));

					var createParams = new TileLayerCreationParameters(stagePosition, false)
					{
						Name = this.ExperimentJob.ExperimentName,
						TargetGroup = null,
						AreaRotation = Angle.FromDegrees(0),
						Rows = (uint)dim.VertPicCount,
						Columns = (uint)dim.HorizPicCount,
						TileHfw = Length.FromMicrometers(dim.PictureSize_um.Width),
						TileLayerManager = expTileLayerManager
					};

					var imgLayer = layerManagerSrv.CreateNewTileLayer(createParams);

					// Time frames and planes come from the file dimension; each plane is then
					// labelled "Plane 1", "Plane 2" and so on with an empty length.
					imgLayer.TimeFrames = (uint)dim.TCount;
					imgLayer.Planes = (uint)dim.ZCount;
					for (int i = 0; i < imgLayer.Planes; i++)
					{
						imgLayer.SetPlaneInfo(i, "Plane " + (i + 1), Length.Empty);
					}
					// Existing channels are removed so the layer ends with exactly CCount
					// channels.
					imgLayer.ClearChannels();
					// One channel per channel count, each with its intensity maximum registered.
					for (int i = 0; i < dim.CCount; i++)
					{
						ChannelDefinition channelDef = new ChannelDefinition()
						{
							UserMaxPixelIntensity = (ushort)dim.MaxIntensity
						};
						// The histogram service stores the maximum under the channel's Guid,
						// matching the value put on the channel itself.
						this.histogramService.SetMaxPixelIntensity(channelDef.Guid, (ushort)dim.MaxIntensity);
						imgLayer.AddChannel(channelDef);
					}

					// Tile pixel size is image size over pixel size, rounded; e.g. 665.6 um /
					// 0.65 um gives 1024.
					imgLayer.TilePixelHeight = (int)Math.Round(dim.PictureSize_um.Height / dim.PixelSize_um.Height);
					imgLayer.TilePixelWidth = (int)Math.Round(dim.PictureSize_um.Width / dim.PixelSize_um.Width);
					imgLayer.HorizontalOverlap = dim.OverlapX;
					imgLayer.VerticalOverlap = dim.OverlapY;

					imgLayer.AutoHistogramEqualization = true;

					// Layers stay locked against user edits until Cleanup restores their
					// permissions.
					imgLayer.Permissions = LayerPermission.None;
					layers.Add(imgLayer);
					selectionService.SelectLayer(imgLayer);
				}

				// State becomes Running only after every layer was built; an exception in the loop
				// goes to OnError instead.
				State = JobState.Running;
				// Layers keep FileDimensions order, which the task relies on when it maps an
				// image's file index to a layer.
				Task = new LaExperimentTask(e.Guid, layers, LaMicroscopeManager, this.lockWatcher);
				Task.Execute();
			}
			catch (Exception ex)
			{
				Log.WriteException(ex.Message, "InternalError", "LaExperimentHandler", ex);
				this.OnError(ex);
			}
		}

		#endregion

		#region IDisposable Members

		private bool disposed;

		/// <summary>
		/// The disposed flag makes repeated calls do nothing after the first.
		/// </summary>
		public void Dispose()
		{
			if (!this.disposed)
			{
				this.OnDispose(true);

				this.disposed = true;

				GC.SuppressFinalize(this);
			}
		}

		protected virtual void OnDispose(bool disposing)
		{
			if (disposing)
			{
				// Free managed objects.
				this.timeoutTimer.Elapsed -= this.timeoutTimer_Elapsed;
				// The handler is removed before the timer is disposed.
				this.timeoutTimer.Dispose();
				
			}
		}

		// Destructor: called by the Garbage Collector.

		~LaExperimentAcquisitionEngine()
		{
			// Passing false from the finalizer leaves the managed timer untouched.
			this.OnDispose(false);
		}

		#endregion
	}
}
