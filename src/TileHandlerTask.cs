using System;
using System.Collections.Generic;
using System.Drawing;

namespace Rendario.Applications.Perseus.Plugin.LA.Manager
{
    /// <summary>
    /// Provides the events that need to be raised when a tile's acquisition is completed.
    /// </summary>
    public abstract class TileHandlerTask
    {
        #region TileHandlerTask_Events

        /// <summary>
        /// Event executed once per tile, when the first acquisition for that tile is done
        /// </summary>
        public event EventHandler<TileStartEventArgs> TileStart;

        /// <summary>
        /// Event executed once per tile, when the last acquisition for that tile is done
        /// </summary>
        public event EventHandler<TileFinishEventArgs> TileFinish;

        /// <summary>
        /// Event executed once for each acquired image
        /// </summary>
        public event EventHandler<TileAcquiredEventArgs> TileAcquired;


        protected virtual void OnTileStart(Guid tileLayerGuid, int row, int column)
        {
            if (TileStart != null)
            {
                TileStart(this, new TileStartEventArgs { TileLayerGuid = tileLayerGuid, Row = row, Column = column });
            }
        }

        protected virtual void OnTileFinish(Guid tileLayerGuid, int row, int column)
        {
            if (TileFinish != null)
            {
                TileFinish(this, new TileFinishEventArgs { TileLayerGuid = tileLayerGuid, Row = row, Column = column });
            }
        }

        /// <summary>
        /// Start is raised before the count drops, so IsStarting sees the untouched count; the
        /// per-image event goes out before the finish event.
        /// </summary>
        protected virtual void OnTileAcquired(TileAcquiredEventArgs args)
        {
            // get tile rec
            TileRec rec = GetTileRec(args.TileLayerGuid, args.Row, args.Column);

            if (rec.IsStarting)
            {
                OnTileStart(args.TileLayerGuid, args.Row, args.Column);
            }

            rec.ImageAcquired();

            if (TileAcquired != null)
            {
                TileAcquired(this, args);
            }

            if (rec.IsFinished)
            {
                OnTileFinish(args.TileLayerGuid, args.Row, args.Column);
            }
        }

        /// <summary>
        /// Raises TileFinish for every tile that never got all its images, so listeners always get
        /// a finish for each started tile, even on a stopped run.
        /// </summary>
        protected virtual void OnAcquisitionCompleted()
        {
            foreach (Guid tileLayerGuid in tileRecs.Keys)
            {
                Dictionary<Point, TileRec> layerGroup = tileRecs[tileLayerGuid];
                foreach (TileRec rec in layerGroup.Values)
                {
                    if (!rec.IsFinished)
                    {
                        OnTileFinish(tileLayerGuid, rec.Row, rec.Column);
                    }
                }
            }
        }



        private readonly Dictionary<Guid, Dictionary<Point, TileRec>> tileRecs = new Dictionary<Guid, Dictionary<Point, TileRec>>();


        /// <summary>
        /// The progress of the task
        /// </summary>
        double progress;

        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        protected TileHandlerTask()
            : base()
        {

        }

        #endregion

        #region Progress

        public double Progress
        {
            get
            {
                return progress;
            }
            // The event fires only on a real change; setting the same value twice raises
            // ProgressChanged once.
            protected set
            {
                if (!progress.Equals(value))
                {
                    progress = value;
                    OnProgressChanged();
                }
            }
        }


        protected void OnProgressChanged()
        {
            if (this.ProgressChanged != null)
            {
                this.ProgressChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler ProgressChanged;

        #endregion

        #region Helper.Methods

        /// <summary>
        /// Read once per tile, when its record is first created; later changes to the count do not
        /// affect tiles already tracked.
        /// </summary>
        protected abstract int GetImageCountPerTile(Guid tileLayerGuid);


        // gets the tile rec for the image. If one doesn't exist, 
        // it creates it and remembers it
        internal class TileRec
        {
            public TileRec(int row, int column, int neededImages)
            {
                Row = row;
                Column = column;
                NeededImages = neededImages;
                RemainingImages = neededImages;
            }

            public void ImageAcquired()
            {
                RemainingImages--;
            }

            public int Row { get; private set; }
            public int Column { get; private set; }
            public int NeededImages { get; private set; }
            public int RemainingImages { get; private set; }

            /// <summary>
            /// True before the first image only, so an extra image on a finished tile does not start
            /// it again. A tile needing zero images also counts as starting before its first image.
            /// </summary>
            public bool IsStarting
            {
                get
                {
                    return RemainingImages == NeededImages;
                }
            }

            /// <summary>
            /// With a needed count of 3, this turns true after the third image; extra images keep
            /// it true and push the count below zero.
            /// </summary>
            public bool IsFinished
            {
                get
                {
                    return RemainingImages <= 0;
                }
            }
        }

        /// <summary>
        /// Tiles are keyed by layer and then by (row, column) packed into a Point, so row sits in X
        /// and column in Y.
        /// </summary>
        private TileRec GetTileRec(Guid tileLayerGuid, int row, int column)
        {
            // if this layer hasn't have any image acquired yet -> add it to the record
            if (!tileRecs.ContainsKey(tileLayerGuid))
            {
                tileRecs.Add(tileLayerGuid, new Dictionary<Point, TileRec>());
            }

            // get current layer group (array)
            var layerGroup = tileRecs[tileLayerGuid];

            // if tile does not exist, then start it
            Point point = new Point(row, column);

            if (!layerGroup.ContainsKey(point))
            {
                // if this tile doesn't exist, then add it to this layer's horizontal file record array
                var rec = new TileRec(row, column, GetImageCountPerTile(tileLayerGuid));
                layerGroup.Add(point, rec);

                // return the new rec
                return rec;
            }

            // get horizontal file record collections
            return layerGroup[point];
        }


        /// <summary>
        /// Takes a lock on the dictionary, but GetTileRec and OnAcquisitionCompleted do not, so the
        /// lock only guards callers that take it too.
        /// </summary>
        protected void ClearCache()
        {
            lock (tileRecs)
            {
                foreach (Dictionary<Point, TileRec> layerGroup in tileRecs.Values)
                {
                    layerGroup.Clear();
                }

                tileRecs.Clear();
            }
        }

        #endregion

    }
}
