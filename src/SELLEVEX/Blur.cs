/*
 * Blurs the owner window, then queues the task at application-idle priority, below render
 * priority, so the blur is drawn before the task runs; the blur is removed once the task returns.
 */
using System;
using System.Windows;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace SELLEVEX
{
    public class Blur
    {
        public static void Dispatch(Window aOwner, Action aTask, double aBlurRadius = 3)
        {
            aOwner.Effect = new BlurEffect() { Radius = aBlurRadius };
            aOwner.Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    aTask?.Invoke();
                    aOwner.Effect = null;
                }),
                DispatcherPriority.ApplicationIdle);
        }
    }
}
