// Stand-in for the live-image shared memory (Till.Browser.Connector, till.shared.memory): frames of the live stream, in-process.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using till.shared.memory;

namespace till.shared.memory
{
    // One 16-bit grayscale frame; the buffer is valid while the frame is being delivered.
    public class Image16BitDeviceData
    {
        private readonly int width;
        private readonly int height;
        private readonly long buffer;

        internal Image16BitDeviceData(int width, int height, long buffer)
        {
            this.width = width;
            this.height = height;
            this.buffer = buffer;
        }

        public int getWidth() => width;

        public int getHeight() => height;

        public long getImageBuffer() => buffer;

        // Bytes per row.
        public int getScanlineStride() => width * getPixelStride();

        // Bytes per pixel.
        public int getPixelStride() => sizeof(ushort);
    }
}

namespace Till.Browser.Connector
{
    // The reading side of the shared memory. Like a single shared slot, a reader gets the next frame only after it
    // acknowledged the last one.
    public class MapsCommunication : IDisposable
    {
        private static readonly List<MapsCommunication> OpenReaders = new List<MapsCommunication>();
        private bool awaitingAcknowledge;

        public event Action<Image16BitDeviceData> ImageReceived;

        public void Open()
        {
            lock (OpenReaders)
            {
                OpenReaders.Remove(this);
                OpenReaders.Add(this);
            }
        }

        public void Close()
        {
            lock (OpenReaders)
            {
                OpenReaders.Remove(this);
            }
        }

        public void Dispose()
        {
            Close();
        }

        public void SendAcknowledge(string message)
        {
            awaitingAcknowledge = false;
        }

        // The writing side: the live stream hands each frame to every open reader.
        internal static void Publish(int width, int height, ushort[] pixels)
        {
            MapsCommunication[] readers;
            lock (OpenReaders)
            {
                readers = OpenReaders.ToArray();
            }

            GCHandle pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
            try
            {
                var frame = new Image16BitDeviceData(width, height, pin.AddrOfPinnedObject().ToInt64());
                foreach (MapsCommunication reader in readers)
                {
                    reader.Deliver(frame);
                }
            }
            finally
            {
                pin.Free();
            }
        }

        private void Deliver(Image16BitDeviceData frame)
        {
            Action<Image16BitDeviceData> handler = ImageReceived;
            if (handler != null && !awaitingAcknowledge)
            {
                awaitingAcknowledge = true;
                handler(frame);
            }
        }
    }
}
