/*
 * A circular panel that shows a play icon and, once Draw is called, animates a rising two-layer
 * sine wave over a crop of its parent's background image. Draw sets the wave geometry and starts a
 * background thread, playWaveThread, which marshals a frame onto the UI thread every 50 ms. There
 * DrawWave draws straight to the screen and advances the phase. The thread and the UI share
 * IsStopPlaying under a lock; DrawWaveComplete sets it, waits for the thread to end and, on
 * success, switches to the stop icon and colour.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Threading;
using System.Drawing.Drawing2D;

namespace AlwaysHome
{
    public class WaveView : Panel
    {
        /// <summary>
        /// Defaults as fractions of the control: amplitude 5% of height, starting water line at 90%
        /// of height from the top, one wavelength per width.
        /// </summary>
        private static float DEFAULT_AMPLITUDE_RATIO = 0.05f;
        private static float DEFAULT_WATER_LEVEL_RATIO = 0.9f;
        private static float DEFAULT_WAVE_LENGTH_RATIO = 1.0f;
        private static float DEFAULT_WAVE_SHIFT_RATIO = 0f;
        private float mAmplitudeRatio = DEFAULT_AMPLITUDE_RATIO;
        private float mWaveLengthRatio = DEFAULT_WAVE_LENGTH_RATIO;
        private float mWaterLevelRatio = DEFAULT_WATER_LEVEL_RATIO;
        private float mWaveShiftRatio = DEFAULT_WAVE_SHIFT_RATIO;
        private float mDefaultAmplitude;
        private float mDefaultWaterLevel;
        private float mDefaultWaveLength;
        private double mDefaultAngularFrequency;
        private float mWaveShift;
        private Color mPlayColor;
        private Color mStopColor;
        public int PlayDuration;
        private IContainer components;

        private bool mIsStopPlaying;
        /// <summary>
        /// Read by the animation thread and written from the UI thread, hence the lock.
        /// </summary>
        public bool IsStopPlaying
        {
            get
            {
                lock (mIsStopPlayingLock)
                {
                    return mIsStopPlaying;
                }
            }
            set
            {
                lock (mIsStopPlayingLock)
                {
                    mIsStopPlaying = value;
                }
            }
        }
        private string waveColorString = "";
        private bool mIsStartIcon = true;
        private object mIsStopPlayingLock = new object();

        public WaveView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the background thread. Each frame goes through Invoke, which blocks until the UI
        /// thread has set the water level and drawn, so frames never overlap. The level is a y
        /// offset from the top, so a falling ratio raises the water.
        /// </summary>
        private static void playWaveThread(object arg)
        {
            WaveView caller = (WaveView)arg;
            Action<float> DelegateInvoke = delegate (float ratio)
            {
                caller.mDefaultWaterLevel = caller.Size.Height * ratio;
                caller.DrawWave();
            };

            // With PlayDuration 5 there are 5*20 = 100 slots of 50 ms. The first loop runs 80
            // frames with the ratio going from 100/100 = 1.0 down to 21/100, taking about 4 s. The
            // second loop then holds at 20/100 = 0.2, a surface 20% of the height from the top,
            // until IsStopPlaying is set.
            int smoothTime = caller.PlayDuration * 4;

            for (int i = 0; i < caller.PlayDuration * 20 - smoothTime; i++)
            {
                caller.Invoke(DelegateInvoke, (float)(caller.PlayDuration * 20 - i) / (caller.PlayDuration * 20));
                Thread.Sleep(50);
            }
            while (!caller.IsStopPlaying)
            {
                // The level stays fixed, but each DrawWave still shifts the phase, so the surface
                // keeps moving.
                caller.Invoke(DelegateInvoke, (float)smoothTime / (caller.PlayDuration * 20));
                Thread.Sleep(50);
            }
        }

        //圆形button
        protected override void OnPaint(PaintEventArgs pe)
        {
            base.OnPaint(pe);
            GraphicsPath gp = new GraphicsPath();
            // Clips the control to the ellipse inscribed in its bounds. The region is rebuilt on
            // every paint so it follows size changes, and the replaced region is disposed.
            gp.AddEllipse(0, 0, Width, Height);
            Region oldRegion = Region;
            Region = new Region(gp);
            gp.Dispose();
            if (oldRegion != null)
                oldRegion.Dispose();

            // The icon is drawn over the plain BackColor; wave frames are never produced by this
            // path.
            if (mIsStartIcon)
                DrawStartButton(pe.Graphics);
            else
                DrawStopButton(pe.Graphics);
        }

        [Description("wave color")]
        public string WaveColorString
        {
            get
            {
                return waveColorString;
            }
            set
            {
                waveColorString = value;
                // Accepts HTML-style colour text. An unparsable value throws before BackColor
                // changes, although waveColorString has already been stored.
                BackColor = ColorTranslator.FromHtml(waveColorString);
            }
        }

        public void ResetDraw(Color backColor)
        {
            mIsStartIcon = true;
            BackColor = backColor;
            // Refresh repaints at once, replacing any wave frame with the start icon on BackColor.
            Refresh();
        }

        private Thread waveThread;

        public void Draw(Color playColor, Color stopColor, int duration)
        {
            // One full sine period spans the width. For example, width 100 gives 2π/100 ≈ 0.0628
            // rad per pixel; with height 100 the amplitude is 5 px and the water line starts at y
            // 90.
            mDefaultAngularFrequency = 2.0f * Math.PI / DEFAULT_WAVE_LENGTH_RATIO / Size.Width;
            mDefaultAmplitude = Size.Height * DEFAULT_AMPLITUDE_RATIO;
            mDefaultWaterLevel = Size.Height * DEFAULT_WATER_LEVEL_RATIO;
            mDefaultWaveLength = Size.Width;

            mPlayColor = playColor;
            mStopColor = stopColor;
            PlayDuration = duration;
            mIsStartIcon = true;
            // Cleared before the thread starts so its hold loop keeps running until
            // DrawWaveComplete sets it. Each call starts a new thread, and waveThread keeps only
            // the latest.
            IsStopPlaying = false;

            ParameterizedThreadStart ParStart = new ParameterizedThreadStart(playWaveThread);
            waveThread = new Thread(ParStart);
            waveThread.Start(this);
        }

        public void DrawWave()
        {
            int width = Size.Width;
            int height = Size.Height;

            // Each column contributes two points, surface then bottom edge. DrawLines therefore
            // zigzags down and up through every column, filling the area under the wave with
            // 1-pixel strokes.
            PointF[] points = new PointF[width * 2];
            PointF[] points2 = new PointF[width * 2];

            // A quarter wavelength in pixels. The second layer samples the first at column i +
            // smooth, wrapping through the modulo, so it is the same wave shifted a quarter
            // period. With width 100, smooth is 25 and column 80 takes the surface y of column 5.
            int smooth = (int)(mDefaultWaveLength / 4);
            for (int i = 0; i < width; i++)
            {
                double radian = (i + mWaveShift) * mDefaultAngularFrequency;
                float yPositionMove = (float)(mDefaultWaterLevel + mDefaultAmplitude * Math.Sin(radian));

                points[i * 2] = new PointF(i, yPositionMove);
                points[i * 2 + 1] = new PointF(i, height);
            }

            for (int i = 0; i < width; i++)
            {
                points2[i * 2] = new PointF(i, points[((i + smooth) * 2) % (width * 2)].Y);
                points2[i * 2 + 1] = new PointF(i, height);
            }

            // The parent's background under this control is cropped and used as the frame's base.
            // Clone throws if the rectangle leaves the image, and a missing BackgroundImage throws
            // here.
            var backImage = new Bitmap(Parent.BackgroundImage);
            Rectangle cloneRect = new Rectangle(Location.X, Location.Y, Size.Width, Size.Height);

            Bitmap bitmap = backImage.Clone(cloneRect, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // Alpha 150 and 200 keep the background visible through both layers, with the
                // second layer more opaque.
                using (Pen pen = new Pen(Color.FromArgb(150, mPlayColor), 1), pen2 = new Pen(Color.FromArgb(200, mPlayColor), 1))
                {
                    g.DrawLines(pen, points);
                    g.DrawLines(pen2, points2);
                }
                DrawStartButton(g);//绘制开始图标
                // Draws straight to the screen instead of invalidating, so the frame lasts only
                // until the next OnPaint, which paints the icon on BackColor.
                using (Graphics ngraph = CreateGraphics())
                {
                    ngraph.DrawImage(bitmap, 0, 0);
                }
                backImage.Dispose();
            }
            bitmap.Dispose();
            // Scrolls the wave 20 px per frame, about 400 px per second at one frame per 50 ms.
            mWaveShift += 20f;
        }

        private void DrawStartButton(Graphics g)
        {
            // Play triangle in a box a quarter of the control's size. Column i runs from tagY -
            // i/2 up to tagY - Height + i/2, narrowing to a point at the right. For an 80-pixel
            // control, tagX is 30, tagY 50 and Width = Height = 20; column 0 spans y 30 to 50 and
            // column 19 spans 39.5 to 40.5.
            int tagX = Size.Width / 8 * 3;
            int tagY = Size.Height / 8 * 5;
            int Width = Size.Width / 4;
            int Height = Size.Height / 4;

            PointF[] points3 = new PointF[Width * 2];

            for (int i = 0; i < Width; i++)
            {
                points3[i * 2] = new PointF(tagX + i, tagY - i / 2f);
                points3[i * 2 + 1] = new PointF(tagX + i, tagY - Height + i / 2f);
            }
            g.DrawLines(new Pen(Color.White, 1), points3);
        }

        private void DrawStopButton(Graphics g)
        {
            // Two vertical bars, each Width/4 wide and Height tall, starting at Width/8 and
            // 5*Width/8 across the same box. For Width 20 that gives 5-pixel bars at tagX + 2 and
            // tagX + 12.
            int tagX = Size.Width / 8 * 3;
            int tagY = Size.Height / 8 * 5;
            int Width = Size.Width / 4;
            int Height = Size.Height / 4;

            PointF[] points3 = new PointF[(Width/4) * 2];
            PointF[] points4 = new PointF[(Width/4) * 2];
            for (int i = 0; i < Width/4; i++)
            {
                points3[i * 2] = new PointF(tagX + Width / 8 + i, tagY);
                points3[i * 2 + 1] = new PointF(tagX + Width / 8 + i, tagY - Height);
            }
            for (int i = 0; i < Width/4; i++)
            {
                points4[i * 2] = new PointF(tagX + Width*5/8 + i, tagY);
                points4[i * 2 + 1] = new PointF(tagX + Width*5/8 + i, tagY - Height);
            }
            g.DrawLines(new Pen(Color.White, 1), points3);
            g.DrawLines(new Pen(Color.White, 1), points4);
        }

        public async void DrawWaveComplete(bool success)
        {
            // On success the wait runs on a pool thread because the wave thread's Invoke needs the
            // UI thread, so polling here would block it. After the await, code resumes on the UI
            // thread, where the new BackColor leads to a repaint with the stop icon.
            if (success)
            {
                IsStopPlaying = true;
                await Task.Run(() =>
                {
                    while (waveThread.IsAlive)
                    {
                        Thread.Sleep(100);
                    }
                });
                mIsStartIcon = false;
                BackColor = mStopColor;
            }
            else
            {
                // On failure the thread is only told to stop; the start icon and the last drawn
                // frame stay on screen.
                IsStopPlaying = true;
            }
        }

        /// <summary>
        /// Disposes the component container built by InitializeComponent before the base Panel
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }
    }
}
