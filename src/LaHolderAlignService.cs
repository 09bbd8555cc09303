/*
 * Aligns a sample holder on the LA microscope by acquiring an image at each fiducial and recording
 * setting changes as a new calibration. OnStartHolderWork resets per-holder state and selects a
 * transmitted-light channel. For each fiducial, PrepareFiducialAcquisition merges the fiducial's
 * defined parameters, the existing calibration and the changes gathered so far, moves the stage
 * and applies exposure, intensity and autofocus; AcquireFiducialImage then grabs an image into the
 * temp folder and compares the live focus, exposure and intensity with the prepared ones.
 * Differences accumulate in a changeset that is carried to later fiducials and written into a copy
 * of the holder calibration, which OnFinishHolderWork returns, or null when nothing changed.
 */
using Rendario.Applications.Perseus.Base.Types;
using Rendario.Applications.Perseus.Base.Types.Conversions;
using Rendario.Applications.Perseus.La.Client;
using Rendario.Types;
using Maps.Common.Services.ServiceContainer;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Manager;
using System;
using System.IO;
using System.Threading;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
	public class LaHolderAlignService : IHolderAcquisition
	{
		#region Private Members

		/// <summary>
		/// Thread.Sleep(0) only yields the rest of the current time slice.
		/// </summary>
		private const int SIMULATORSLEEP = 0;
		
		private readonly IPluginDescriptor pluginDescriptor;
		private readonly ILaMicroscopeManager laMicroscopeManager;
		private readonly ISystemLockService systemLockService;
		private readonly LaHolderProvider holderProvider;

		/// <summary>
		/// Parameters prepared for the current fiducial; AcquireFiducialImage compares against
		/// them, so PrepareFiducialAcquisition with setParameters must run first.
		/// </summary>
		LaFiducialParameters fiducialParameters;
		/// <summary>
		/// Copy of the caller's calibration for the current fiducial, updated with the changeset
		/// during acquisition.
		/// </summary>
		LaFiducialParameters currentCalibratedFiducialParameters;
		/// <summary>
		/// Setting changes gathered across all fiducials of one holder; reset per holder and merged
		/// into each later preparation.
		/// </summary>
		LaFiducialParameters calibratedFiducialParametersChangeset;
		IHolderDefinition holderDefinition;
		IHolderDefinition holderCalibration;
		/// <summary>
		/// Stays null until some fiducial shows a change; that is what OnFinishHolderWork returns.
		/// </summary>
		IHolderDefinition newHolderCalibration;

		#endregion

		public LaHolderAlignService(IMicroscopeManager microscopeManager, LaHolderProvider holderProvider, IServiceFactory serviceFactory, IPluginDescriptor pluginDescriptor)
		{
			this.pluginDescriptor = pluginDescriptor;
			this.holderProvider = holderProvider;
			// Null when the manager is not an LA manager, in which case CanAlign is false.
			laMicroscopeManager = microscopeManager as ILaMicroscopeManager;
			this.systemLockService = serviceFactory.GetService<ISystemLockService>();
		}

		#region IHolderAlignmentService Members

		public bool CanAlign
		{
			get { return this.laMicroscopeManager != null && this.laMicroscopeManager.IsConnected; }
		}

		public void OnStartHolderWork(IHolderInfo holderInfo, IHolderDefinition holderDefinition, IHolderDefinition holderCalibration, Boolean noStagePositioning, object lockKey)
		{
			this.holderDefinition = holderDefinition;
			this.holderCalibration = holderCalibration;
			// Clearing these keeps one holder's changes from carrying into the next.
			this.newHolderCalibration = null;
			this.calibratedFiducialParametersChangeset = null;
			
			// Set transmitted light by default
			foreach (IAcquisitionChannel channel in this.laMicroscopeManager.AvailableAcquisitionChannels)
			{
				if (channel.IsTransmittedLight)
				{
					this.laMicroscopeManager.SetAcquisitionChannel(lockKey, channel);
					break;
				}
			}
		}

		public void PrepareFiducialAcquisition(IHolderInfo holderInfo, IFiducialInfo fiducial, Position? position, object definedAcquisitionParameters, object calibratedAcquisitionParameters, bool moveStage, bool setParameters, object lockKey)
		{
			// The system lock is held for the whole preparation and released when the using block
			// ends.
			using (this.systemLockService.Lock(lockKey))
			{
				// prepare calibrated microscope parameters
				this.fiducialParameters = this.PrepareMicroscopeParameters(fiducial, definedAcquisitionParameters, calibratedAcquisitionParameters);

				// move to fiducial
				if (moveStage && position != null)
				{
					CurrentActivityDescription = String.Format("Moving to: {0}", fiducial.Name);
					this.laMicroscopeManager.MoveTo(lockKey, position.Value);

					// wait for physical position to actually move or we get motion status problems
					Thread.Sleep(1000);
				}

				// set microscope parameters
				if (setParameters)
				{
					this.laMicroscopeManager.ApplyAcquisitionParameters(lockKey, this.fiducialParameters.AcquisitionParameters);
					Thread.Sleep(SIMULATORSLEEP);
					// Global acquisition parameters are applied first, then the exposure and
					// intensity of the matching channel.
					this.SetChannelParameters(this.fiducialParameters.AcquisitionParameters);
					// Autofocus runs only when requested and a step size is present.
					if (this.fiducialParameters.UseAutoFocus &&
						 this.fiducialParameters.AcquisitionParameters.AutoFocusStepSize != null)
					{
						Thread.Sleep(SIMULATORSLEEP);
						CurrentActivityDescription = String.Format("Auto focus: {0}", fiducial.Name);
						this.laMicroscopeManager.RunAutofocus(lockKey, this.fiducialParameters.AcquisitionParameters.AutoFocusStepSize.ToBase());
					}
					else if (this.fiducialParameters.UseAutoFocus)
					{
						// can't run auto-focus without step size
						Maps.Common.Utils.Logging.Log.Write("UseAutoFocus set but no FocusStep",
							 Maps.Common.Utils.Logging.LogSeverity.Warning, "InternalError", "LaHolderAlignService");
					}

					// The focus actually reached is stored, so a later check compares against it
					// rather than against the requested value.
					this.fiducialParameters.AcquisitionParameters.Focus = this.laMicroscopeManager.CurrentFocus.ToRendarioType();
				}
			}
		}

		public IFiducialAcquisitionInfo AcquireFiducialImage(IHolderInfo holderInfo, IFiducialInfo fiducial, object lockKey)
		{
			Thread.Sleep(SIMULATORSLEEP);
			
			using (this.systemLockService.Lock(lockKey))
			{
				this.CurrentActivityDescription = String.Format("Acquiring: {0}", fiducial.Name);

				// The image is written by the microscope manager and the returned path is then
				// moved.
				var path = this.laMicroscopeManager.GrabImageToDisk(lockKey, null);
				var currentFov = this.laMicroscopeManager.CurrentFov;
				int width = this.laMicroscopeManager.ResolutionWidth;
				int height = this.laMicroscopeManager.ResolutionHeight;
				// Field of view, resolution and pixel size are read right after the grab so they
				// describe this image.
				SizeLength pixelSize = new SizeLength(this.laMicroscopeManager.PixelSize.Width.ToBase(), this.laMicroscopeManager.PixelSize.Height.ToBase());

				// Move the acquired image to the temp folder and rename it
				var targetFilePath = Path.Combine(Path.GetTempPath(), "Fiducial_"+fiducial.FiducialGuid.ToString());
				if (File.Exists(targetFilePath))
					File.Delete(targetFilePath);
				File.Move(path, targetFilePath);

				// build new calibration if parameters change
				LaFiducialParameters calibratedParameters = this.ScanChangedAcquisitionParameters();
				this.BuildNewCalibration(fiducial, calibratedParameters);

				return new AcquisitionInfo(targetFilePath, calibratedParameters, this.laMicroscopeManager.CurrentStagePosition, (FovRectangle)currentFov, width, height, pixelSize);
			}
		}

		public IHolderDefinition OnFinishHolderWork(IHolderInfo holderInfo, object lockKey)
		{
			// nothing to do
			return newHolderCalibration;
		}

		public event EventHandler<Rendario.Applications.Perseus.Base.Types.EventArgs<string>> CurrentActivityChanged;

		private string currentActivityDescription = "";
		public string CurrentActivityDescription
		{
			get
			{
				return this.currentActivityDescription;
			}
			set
			{
				// The event fires only on a real change, with the new text.
				if (this.currentActivityDescription != value)
				{
					currentActivityDescription = value;
					if (this.CurrentActivityChanged != null)
						this.CurrentActivityChanged(this, new Rendario.Applications.Perseus.Base.Types.EventArgs<string>(this.currentActivityDescription));
				}
			}
		}

		public string GetPrepareDialogText(IHolderInfo holderInfo, IFiducialInfo fiducialInfo)
		{
			return "Please prepare microscope. Adjust microscope settings and optimize the image.";
		}

		public string GetFailedDialogText(IHolderInfo holderInfo, IFiducialInfo fiducialInfo)
		{
			return "You may need to adjust microscope settings to find the fiducial. Start Live imaging and optimize the image.";
		}

		#endregion

		#region IPluginDescriptor

		public Guid PluginGuid
		{
			get { return this.pluginDescriptor.PluginGuid; }
		}

		#endregion

		#region Private methods

		private LaFiducialParameters PrepareMicroscopeParameters(IFiducialInfo fiducial, object definedAcquisitionParameters, object calibratedAcqusitionParameters)
		{
			LaFiducialParameters parameters = new LaFiducialParameters();

			// use initial definition parameters for missing information
			parameters.CopyFrom(definedAcquisitionParameters as LaFiducialParameters);

			// apply recurring calibration parameters
			this.currentCalibratedFiducialParameters = (calibratedAcqusitionParameters as LaFiducialParameters)?.CreateCopy();
			// A copy is kept as the base onto which later changesets are merged, so the caller's
			// calibration is not changed.
			parameters.CopyFrom(this.currentCalibratedFiducialParameters);

			// apply calibration changes
			parameters.CopyFrom(this.calibratedFiducialParametersChangeset);

			// add current channel name if not defined
			if (parameters.AcquisitionParameters.Channels != null)
			{
				for (int i = 0; i < parameters.AcquisitionParameters.Channels.Count; i++)
				{
					// Unnamed channels take the current channel's name, so SetChannelParameters
					// can match them by name.
					if (String.IsNullOrEmpty(parameters.AcquisitionParameters.Channels[i].Name))
					{
						parameters.AcquisitionParameters.Channels[i].Name = this.laMicroscopeManager.CurrentAcquisitionChannel.Name;
					}
				}
			}

			return parameters;
		}

		private LaFiducialParameters ScanChangedAcquisitionParameters()
		{
			// Cleared so the changeset carries only the values found to differ.
			LaAcquisitionParameters changeset = new LaAcquisitionParameters();
			changeset.Clear();
			bool changedParameters = false;

			// compare detector parameters
			Rendario.Applications.Perseus.Base.Types.Length focus = this.laMicroscopeManager.CurrentFocus;
			// Focus differences up to 0.01 µm are ignored, e.g. 10.000 vs 10.005 µm is no change
			// but 10.000 vs 10.020 µm is.
			if (Math.Abs(focus.Micrometers - this.fiducialParameters.AcquisitionParameters.Focus.ToBase().Micrometers) > 0.01)
			{
				changeset.Focus = focus.ToRendarioType();
				changedParameters = true;
			}

			bool changedChannel = false;
			ChannelParameters channel = new ChannelParameters();
			
			// compare active channel parameters
			channel.Clear();
			
			Dwell exposure = this.laMicroscopeManager.GetExposure();
			Dwell oldExposure = null;
			// Only the first prepared channel is compared; with no channels, the live exposure
			// counts as changed.
			if (this.fiducialParameters.AcquisitionParameters.Channels.Count > 0)
			{
				oldExposure = this.fiducialParameters.AcquisitionParameters.Channels[0].Exposure;
			}
			// Exposures are compared in milliseconds.
			if (oldExposure == null || !exposure.GetValue(TimeUnit.MilliSeconds).Equals(oldExposure.GetValue(TimeUnit.MilliSeconds)))
			{
				channel.Exposure = exposure;
				changedParameters = true;
				changedChannel = true;
			}

			Percentage intensity = this.laMicroscopeManager.GetIntensity();
			Percentage oldIntensity = null;
			if (this.fiducialParameters.AcquisitionParameters.Channels.Count > 0) 
			{
				oldIntensity = this.fiducialParameters.AcquisitionParameters.Channels[0].Intensity;
			}
			if (oldIntensity == null || !intensity.Equals(oldIntensity))
			{
				channel.Intensity = intensity;
				changedParameters = true;
				changedChannel = true;
			}

			// Add channel set if anything changed
			if (changedChannel)
				changeset.Channels.Add(channel);

			if (changedParameters)
			{
				LaFiducialParameters changesetParameters = 
					new LaFiducialParameters() { AcquisitionParameters = changeset };

				// apply changeset to calibrated settings
				if (this.calibratedFiducialParametersChangeset == null)
				{
					this.calibratedFiducialParametersChangeset = changesetParameters.CreateCopy();
				}
				else
				{
					this.calibratedFiducialParametersChangeset.CopyFrom(changesetParameters);
				}
			}

			// adjust calibration parameters where needed
			if (this.calibratedFiducialParametersChangeset != null)
			{
				// apply to current calibration parameters
				if (this.currentCalibratedFiducialParameters == null)
				{
					this.currentCalibratedFiducialParameters = this.calibratedFiducialParametersChangeset.CreateCopy();
				}
				else
				{
					this.currentCalibratedFiducialParameters.CopyFrom(this.calibratedFiducialParametersChangeset);
				}

				// A copy is returned so the caller's object is not shared with this service's
				// state.
				return this.currentCalibratedFiducialParameters.CreateCopy();
			}
			else
				return null;
		}

		private void SetChannelParameters(LaAcquisitionParameters parameters)
		{
			if (parameters.Channels != null)
			{
				// get the first channel with matching name or the first channel without name
				var channelParameters = System.Linq.Enumerable.FirstOrDefault(parameters.Channels, ch => ch.Name == this.laMicroscopeManager.CurrentAcquisitionChannel.Name);

				// if not found defaults to the first channel without name
				if (channelParameters == null)
				{
					// only set first channel without name
					channelParameters = System.Linq.Enumerable.FirstOrDefault(parameters.Channels, ch => String.IsNullOrEmpty(ch.Name));
				}

				// Set defined parameters if found
				if (channelParameters != null)
				{
					// set exposure
					if (channelParameters.Exposure != null)
					{
						this.laMicroscopeManager.SetExposureTime(channelParameters.Exposure);
					}

					// set intensity
					if (channelParameters.Intensity != null)
					{
						this.laMicroscopeManager.SetIntensity(channelParameters.Intensity);
					}
				}
			}
		}

		private void BuildNewCalibration(IFiducialInfo fiducial, LaFiducialParameters calibratedParameters)
		{
			if (calibratedParameters != null)
			{
				if (this.newHolderCalibration == null)
				{
					// The new calibration starts as a copy of the holder calibration once per
					// holder, and further fiducials update it.
					this.newHolderCalibration = new LaHolderDefinition(this.holderCalibration);
				}
				
				LaFiducialDefinition fiducialDefinition = 
					new LaFiducialDefinition(fiducial, calibratedParameters.CreateCopy());
				
				// Removing first makes the add replace any existing entry for this fiducial.
				this.newHolderCalibration.FiducialDefinitions.Remove(fiducial.FiducialGuid);
				this.newHolderCalibration.FiducialDefinitions.Add(fiducial.FiducialGuid, fiducialDefinition);
			}
		}

		#endregion
	}
}
