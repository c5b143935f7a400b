/*
 * Cross-fades from one bitmap to another by painting the target and then the source over it with
 * shrinking alpha, driven by a Windows Forms timer. StartTransition takes ownership of the
 * bitmaps, raises thread priority through a scope and starts the timer; each tick lowers opacity
 * and repaints until opacity drops below zero, when Stop releases the bitmaps and the priority
 * and, unless asked to stay visible, hides the control and raises Finished. Calls from other
 * threads are marshalled to the UI thread with BeginInvoke.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Forms;
using System.Drawing;


namespace DeployLX.Licensing.Limits {
  internal sealed class ImageFadeControl : Control {
    
    /// <summary>
    /// When true, Stop leaves the control shown and does not raise Finished; each Stop resets it to
    /// false.
    /// </summary>
    bool keepVisible = false;
    IDisposable priorityScope;
    EventHandler finishedHandler;
    Bitmap fromBitmap, toBitmap;    
    /// <summary>
    /// Opacity is the source bitmap's alpha, running from 1 down past 0, lowered by opacityStep on
    /// each tick.
    /// </summary>
    float opacity, opacityStep;
    Timer timer;
    
    private System.Drawing.Imaging.ColorMatrix colorMatrix;
    private System.Drawing.Imaging.ImageAttributes imageAttributes;
    private System.Drawing.Rectangle sourceRect;
    // Double buffering code
    private Bitmap buffer;

    public event EventHandler Finished {
      add {
        EventHandler finished = this.finishedHandler;
        EventHandler comparand;
        // Lock-free update: combine with the current delegate and retry if another thread changed
        // the field between the read and the exchange.
        do
        {
          comparand = finished;
          EventHandler value2 = (EventHandler) Delegate.Combine(comparand, value);
          finished = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.finishedHandler, value2, comparand);
        }
        while (finished != comparand);
      }
      remove {
        EventHandler finished = this.finishedHandler;
        EventHandler comparand;
        do
        {
          comparand = finished;
          EventHandler value2 = (EventHandler) Delegate.Remove(comparand, value);
          finished = System.Threading.Interlocked.CompareExchange<EventHandler>(ref this.finishedHandler, value2, comparand);
        }
        while (finished != comparand);
      }
    }

    private void OnFinished(EventArgs e) {
      if (this.finishedHandler != null) {
          this.finishedHandler(this, e);
      }
    }

    /// <summary>
    /// Only the alpha cell [3,3] of the matrix built from this is changed later, to scale the
    /// source bitmap's alpha.
    /// </summary>
    float[][] identityMatrix = new float[][]{
      new float[]{1, 0, 0, 0, 0},
      new float[]{0, 1, 0, 0, 0},
      new float[]{0, 0, 1, 0, 0},
      new float[]{0, 0, 0, 1, 0},
      new float[]{0, 0, 0, 0, 1}
    };

    // construction 
    public ImageFadeControl() {
      // Opaque skips background erasing because OnPaint covers the whole area; the control starts
      // hidden until a transition shows it.
      this.SetStyle(ControlStyles.Opaque, true);
      this.SetStyle(ControlStyles.UserPaint, true);
      this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
      Visible = false;

      this.timer = new Timer();
      this.timer.Tick += new EventHandler(this.OnTimerTick);
      this.colorMatrix = new System.Drawing.Imaging.ColorMatrix(this.identityMatrix);
      this.imageAttributes = new System.Drawing.Imaging.ImageAttributes();
    }

    //
    // Summary:
    //     Releases the unmanaged resources used by the System.Windows.Forms.Control and
    //     its child controls and optionally releases the managed resources.
    //
    // Parameters:
    //   disposing:
    //     true to release both managed and unmanaged resources; false to release only
    //     unmanaged resources.
    protected override void Dispose(bool disposing) {
      base.Dispose(disposing);
      this.ReleaseBitmaps();
      if (this.imageAttributes != null) {
        this.imageAttributes.Dispose();
        this.imageAttributes = null;
      }
      
      // Double buffering
      if (this.buffer != null) {
        this.buffer.Dispose();
        this.buffer = null;
      }
      this.timer.Stop();
      this.timer.Dispose();
      if (this.priorityScope != null) {
        this.priorityScope.Dispose();
      }
    }

    private void ReleaseBitmaps() {
      if (this.fromBitmap != null) {
        this.fromBitmap.Dispose();
      }
      if (this.toBitmap != null) {
        this.toBitmap.Dispose();
      }
      this.fromBitmap = null;
      this.toBitmap = null;
    }

    // properties

    public bool IsRunning {
      get {
        return this.timer.Enabled;
      }
    }

    // methods

    public void StartTransition(Bitmap from, Bitmap to, int milliseconds, bool keepVisible) {
      ArgumentGuard.NotNull(from, "from");
      if (this.InvokeRequired) {
        BeginInvoke(new TransitionDelegate(this.StartTransition), new object[4]
        {
          from,
          to,
          milliseconds,
          keepVisible
        });
      } else {
        // A previous bitmap is disposed only if it is not being passed in again as either new
        // bitmap, since the control owns and later disposes the ones it holds.
        if (this.fromBitmap != null && from != this.fromBitmap && to != this.fromBitmap) {
          this.fromBitmap.Dispose();
        }
        if (this.toBitmap != null && this.toBitmap != to && this.toBitmap != from) {
          this.toBitmap.Dispose();
        }
        this.fromBitmap = from;
        this.toBitmap = to;
        this.opacity = 1f;
        // A fade still running ends here, so its timer and raised priority do not carry over.
        this.timer.Stop();
        if (this.priorityScope != null) {
          this.priorityScope.Dispose();
        }
        // With no target bitmap, no timer starts and OnPaint draws the source alone as a still
        // image.
        if (this.toBitmap != null) {
          // Held until Stop, the next transition or Dispose releases it.
          this.priorityScope = LicenseChecker.SetThreadPriority(System.Threading.ThreadPriority.Highest);
          this.sourceRect = new Rectangle(0, 0, from.Width, from.Height);
          // Aims for 50 steps of 0.02 at milliseconds/50 each; for durations under 150 ms the
          // interval is fixed at 5 ms and the step is scaled instead, so 100 ms gives a step of
          // 0.05 over 20 ticks.
          int interval = milliseconds / 50;
          if (interval <= 2) {
            this.timer.Interval = 5;
            this.opacityStep = 5f / milliseconds;
          } else {
            this.opacityStep = 0.02f;
            this.timer.Interval = interval;
          }
          this.timer.Start();
        } else if (this.fromBitmap == null) {
          Hide();
          this.OnFinished(EventArgs.Empty);
        }
        this.keepVisible = keepVisible;
        Invalidate();
        Show();
        BringToFront();
      }
    }

    public void StartFade(Bitmap from, Bitmap to, int milliseconds) {
      StartTransition(from, to, milliseconds, false);
    }

    public void Stop() {
      if (this.InvokeRequired) {
        BeginInvoke(new MethodInvoker(Stop));
      } else {
        if (this.priorityScope != null) {
          this.priorityScope.Dispose();
        }
        this.timer.Stop();
        this.ReleaseBitmaps();
        if (!this.keepVisible) {
          Hide();
          this.OnFinished(EventArgs.Empty);
        }
        this.keepVisible = false;
      }
    }

    // event handlers

    protected override void OnPaint(PaintEventArgs e) {
      if (this.fromBitmap != null) {
        if (this.toBitmap == null) {
          e.Graphics.DrawImage(this.fromBitmap, 0, 0);
        }
        else {
          // Composed off-screen in 24-bit RGB: the target goes down first at full strength, then
          // the source over it with alpha set to opacity, so more of the target shows through as
          // opacity falls.
          if (this.buffer == null) {
              this.buffer = new Bitmap(Width, Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
          }  

          using (Graphics g = Graphics.FromImage(buffer)) {
              g.DrawImage(toBitmap, this.sourceRect, 0, 0, this.toBitmap.Width, this.toBitmap.Height, GraphicsUnit.Pixel);
              this.colorMatrix[3, 3] = opacity;
              this.imageAttributes.ClearColorMatrix();
              this.imageAttributes.SetColorMatrix(this.colorMatrix, System.Drawing.Imaging.ColorMatrixFlag.Default, System.Drawing.Imaging.ColorAdjustType.Bitmap);
              g.DrawImage(this.fromBitmap, this.sourceRect, 0, 0, this.toBitmap.Width, this.toBitmap.Height, GraphicsUnit.Pixel, this.imageAttributes);
          }
          e.Graphics.DrawImage(buffer, 0, 0);
          return;
        }
      }
        else if (buffer != null) {
          e.Graphics.DrawImage(buffer, 0, 0);
        }
        else {
          base.OnPaint(e);
        }
    }

    protected override void OnResize(EventArgs e) {
      base.OnResize(e);
      if (buffer != null) {
          buffer.Dispose();
      }
      buffer = null;
    }

    private void OnTimerTick(object sender, EventArgs e) {
      if (this.InvokeRequired) {
        BeginInvoke(new EventHandler(this.OnTimerTick), new object[2]
        {
          sender,
          e
        });
      } else {
        this.opacity -= this.opacityStep;
        // Positive values repaint the client area without invalidating children; once opacity
        // passes below zero the fade is over and Stop cleans up.
        if (this.opacity > 0.0) {
          Invalidate(false);
        } else if (this.opacity < 0.0) {
            this.Stop();
        }
      }
    }

    /// <summary>
    /// Matches StartTransition's signature so the call can be re-invoked on the UI thread.
    /// </summary>
    private delegate void TransitionDelegate(System.Drawing.Bitmap fromBitmap, System.Drawing.Bitmap toBitmap, int milliseconds, bool keepVisible);
  }
}
