/*
 * Draws a round status lamp whose colour follows a HealthTone. For the Good and Working tones it
 * can pulse: a timer repaints every 80 ms while a stopwatch drives a halo that grows and fades.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace CaldaFen.Maf{
/// <summary>
/// Tones of the health lamps. The default, Waiting, paints grey.
/// </summary>
enum HealthTone{Waiting,Good,Working,Warning,Error}
sealed class PulseLight:Control{
        HealthTone tone;
        readonly Timer animation=new Timer{Interval=80};
        readonly Stopwatch clock=Stopwatch.StartNew();
        internal PulseLight(){
            Size=new Size(32,32);Margin=new Padding(1,1,5,1);TabStop=false;
            SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);
            animation.Tick+=delegate{Invalidate();};
        }
        internal void ShowTone(HealthTone value,bool animate){
            tone=value;
            // The timer runs only when the caller asks for animation, Windows UI effects are on,
            // high contrast is off and the tone is Good or Working, so other tones draw a still
            // lamp.
            animation.Enabled=animate&&SystemInformation.UIEffectsEnabled&&!SystemInformation.HighContrast&&(tone==HealthTone.Good||tone==HealthTone.Working);
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e){
            base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
            var colour=tone==HealthTone.Good?Color.SeaGreen:tone==HealthTone.Working?Color.SteelBlue:tone==HealthTone.Warning?Color.DarkOrange:tone==HealthTone.Error?Color.Firebrick:Color.Gray;
            float x=ClientSize.Width/2f,y=ClientSize.Height/2f;
            // Phase swings from 0 to 1 and back every 2 seconds: at 0 s the halo is 8 px at alpha
            // 65, and at 1 s it is 12 px at alpha 25.
            double phase=animation.Enabled?(1-Math.Cos(clock.Elapsed.TotalSeconds*Math.PI))/2:0;
            float glow=8+(float)(4*phase);
            using(var aura=new SolidBrush(Color.FromArgb((int)(65-40*phase),colour)))g.FillEllipse(aura,x-glow,y-glow,2*glow,2*glow);
            using(var dot=new SolidBrush(colour))g.FillEllipse(dot,x-5,y-5,10,10);
        }
        /// <summary>
        /// The timer is disposed only on an explicit Dispose, not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing){if(disposing)animation.Dispose();base.Dispose(disposing);}
    }}
