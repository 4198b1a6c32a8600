using System;

namespace LidarController
{
    /// <summary>
    /// One reading of a 2D scanner: angle in degrees, distance and intensity.
    /// </summary>
    public class LidarPoint2D
    {
        public float th, d, intensity;
    }

    /// <summary>
    /// Settings and state shared by 2D scanner receivers; output() publishes the cached frame.
    /// </summary>
    public class Lidar2DIOObject
    {
        public string Name;
        public float angleStart = 0, angleEnd = 360, angleBias = 0, ReflexRange = 1;
        public bool mirror, capturing;
        public string fname;
        public int frame, scanC;
        public long interval;
        public float maxIntensity;
        public LidarPoint2D[] cachedLidar;

        public event Action<LidarPoint2D[]> FrameReady;

        public void output()
        {
            FrameReady?.Invoke(cachedLidar);
        }
    }
}
