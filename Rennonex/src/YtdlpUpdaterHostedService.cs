/*
 * The host calls StartAsync to arm a thread-pool timer that runs DoWork on each tick, StopAsync to
 * halt the ticks, and Dispose to free the timer.
 */
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Rennonex
{
    public class YtdlpUpdaterHostedService : IHostedService, IDisposable
    {
        private Timer _timer;
        private readonly double _period = 10.0; // In minutes
        private readonly double _startDelay = 5.0; // In minutes

        public YtdlpUpdaterHostedService()
        {
        }

        public Task StartAsync(CancellationToken cancellationToken)
        {
            Log.Debug("Timed Hosted Ytdlp Update Service running");

            // The timer does not wait for one DoWork call to finish before the next, so a run that
            // takes longer than the period can overlap the next one.
            _timer = new Timer(DoWork, null, TimeSpan.FromMinutes(_startDelay), TimeSpan.FromMinutes(_period));

            return Task.CompletedTask;
        }

        private void DoWork(object state)
        {
            Log.Debug("Timed Hosted Ytdlp Update Service is working");

            new YtdlpWrapperRaw().ExecuteSync("-U");
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            Log.Debug("Timed Hosted Ytdlp Update Service is stopping.");

            // Infinite due time stops future ticks but does not wait for a running DoWork to
            // finish. The null check covers a stop that comes without a prior start.
            _timer?.Change(Timeout.Infinite, 0);

            return Task.CompletedTask;
        }

        public void Dispose()
        {
            // The null check covers disposal when StartAsync never ran.
            _timer?.Dispose();
        }
    }
}
