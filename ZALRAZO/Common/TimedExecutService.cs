/*
 * Runs a supplied action repeatedly as a hosted background service, waiting the configured number
 * of seconds before each run until the host signals stop. An exception from one run is logged and
 * the loop continues; the stopping token ends the loop, usually by cancelling the wait.
 */
using ZALRAZO.Extensions;
using Microsoft.Extensions.Hosting;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace ZALRAZO.Common
{
    /// <summary>
    /// 定时任务服务。
    /// </summary>
    public class TimedExecutService : BackgroundService
    {
        private Action _Action;
        private LoggerEx _Logger;
        private int _IntervalSecond;
        private string _Name;

        /// <summary>
        /// name appears only in log messages; intervalSecond is turned into milliseconds for
        /// Task.Delay, e.g. 30 becomes 30000.
        /// </summary>
        public TimedExecutService(string name, Action action, int intervalSecond, LoggerEx logger)
        {
            _Name = name;
            _Logger = logger;
            _Action = action;
            _IntervalSecond = intervalSecond;
        }
        public override Task StartAsync(CancellationToken cancellationToken)
        {
            _Logger.Info($"定时任务{_Name}启动!");
            return base.StartAsync(cancellationToken);
        }
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // A null action ends ExecuteAsync at once, leaving the service idle.
                if (_Action == null)
                    return;

                // Because the delay comes first, the first run starts one interval after start; a
                // stop requested during a run waits for the action to return, since it takes no
                // token.
                while (!stoppingToken.IsCancellationRequested)
                {
                    //每次执行之前先延时.
                    await Task.Delay(_IntervalSecond * 1000, stoppingToken);

                    _Logger.Info($"定时任务{_Name}开始执行!");
                    try
                    {
                        _Action.Invoke();
                    }
                    catch (Exception ex1)
                    {
                        _Logger.Error(ex1, $"本次定时执行任务时发生异常,不影响下一次调用.");
                    }
                    _Logger.Info($"定时任务{_Name}结束执行!");
                }//while
            }
            catch (Exception ex)
            {
                // Stopping cancels Task.Delay with a TaskCanceledException, so a normal shutdown
                // lands here with the token set and is logged by the second branch.
                if (!stoppingToken.IsCancellationRequested)
                {
                    _Logger.Error(ex, $"定时任务{_Name}发生异常!");
                }
                else
                {
                    _Logger.Error($"定时任务{_Name}任务异常停止!");
                }
            }
        }
    }
}
