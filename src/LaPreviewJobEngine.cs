/*
 * Runs preview jobs on the microscope. A live stream that is running is stopped before the grab
 * and started again afterwards. The image is grabbed to disk either at the job's stage position or
 * where the stage is. A non-empty file path is added to the project as an optical preview image,
 * together with the current stage position and horizontal field width read from the manager.
 */
using System;
using System.Threading;
using Rendario.Applications.Perseus.Base.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Maps.Common.PerseusBase;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
	public class LaPreviewJobEngine : JobEngineBase
	{
		public static readonly Guid Guid = new Guid("{7C1E3F7E-6BAE-425F-82FC-406F4928696D}");
		public static readonly PreviewGroupDescriptor OpticalPreviewGroupDescriptor = new PreviewGroupDescriptor(new Guid("{664C9E97-4738-4DE1-BB98-17062E4E95F9}"), "Optical Preview Images");

		private static readonly AutoResetEvent LockReleasedSignal = new AutoResetEvent(false);
		private readonly EventHandler<Base.Types.EventArgs<bool>> lockReleased = (o, e) => { if (!e.Data) LockReleasedSignal.Set(); };
		private readonly ILaMicroscopeManager laMicroscopeManager;
        private readonly IImageDataService imageDataService;

		public LaPreviewJobEngine(ILaMicroscopeManager laMicroscopeManager, IServiceFactory serviceFactory)
		{
			this.laMicroscopeManager = laMicroscopeManager;
            this.imageDataService = serviceFactory.GetService<IImageDataService>();
		}

		public override Guid EngineGuid
		{
			get { return Guid; }
		}

		/// <summary>
		/// Null when the current job is not an LaPreviewJob.
		/// </summary>
		private LaPreviewJob PreviewJob
		{
			get { return CurrentJob as LaPreviewJob; }
		}

		protected override void AcquireCurrentJob()
		{
			var wasLiveStreaming = laMicroscopeManager.LiveStreamIsRunning;

			if(wasLiveStreaming)
			{
				laMicroscopeManager.StopLiveStreamAndWait();
			}

            String fullFilePath;
			if(PreviewJob.StagePosition != null)
            {
                fullFilePath = laMicroscopeManager.GrabImageToDisk(this, PreviewJob.StagePosition.Value, PreviewJob.AcquisitionParameters);
			}
			else
			{
                fullFilePath = laMicroscopeManager.GrabImageToDisk(this, PreviewJob.AcquisitionParameters);
            }

            // A null or empty path adds no image to the project, but the live stream is still
            // restarted.
            if (!String.IsNullOrEmpty(fullFilePath))
            {
                // Position and field width are read from the manager after the grab, not taken
                // from the job.
                imageDataService.AddPreviewImageToProject(fullFilePath, OpticalPreviewGroupDescriptor, GetPosition(), GetHfw());
            }

            if (wasLiveStreaming)
			{
				laMicroscopeManager.StartLiveStream();
			}
		}

		protected Base.Types.Length GetHfw()
		{
			return laMicroscopeManager.Hfw;
		}

		protected Base.Types.Position GetPosition()
		{
			return laMicroscopeManager.CurrentStagePosition;
		}

		/// <summary>
		/// Accepts only LaPreviewJob; the type test also rejects null.
		/// </summary>
		public override bool CanServeJob(IJob job)
		{
			return job is LaPreviewJob;
		}


		/// <summary>
		/// Reports that a running preview cannot be stopped.
		/// </summary>
		public override bool SupportsStop
		{
			get { return false; }
		}
	}
}
