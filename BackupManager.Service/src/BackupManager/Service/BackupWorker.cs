/*
 * Runs as a hosted background service that starts the job host, the VM backup scheduler and the
 * inventory refresher, then idles in a one-second delay loop until the host requests shutdown. On
 * a normal cancellation it stops the same three components and logs a stop event. Any other
 * exception is logged as a critical crash and rethrown, so the components are not stopped on that
 * path.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BackupManager.Core.Engine;
using BackupManager.Core.Logging;
using BackupManager.Core.Utils;
using BackupManager.Core.VmBackup;
using Microsoft.Extensions.Hosting;

namespace BackupManager.Service
{
    /// <summary>
    /// バックグラウンドサービスの中核クラス
    /// Windowsサービスのライフサイクルに合わせて JobHost の起動・停止を制御する
    /// </summary>
    public class BackupWorker : BackgroundService
    {
        private readonly JobHost _jobHost;
        private readonly VmBackupScheduler _vmScheduler;
        private readonly VmInventoryRefresher _inventoryRefresher;

        /// <summary>
        /// BackupWorkerのコンストラクタ
        /// DIコンテナから JobHost のインスタンスを注入される
        /// </summary>
        /// <param name="jobHost">ジョブ監視を行うホストクラス</param>
        public BackupWorker(
            JobHost jobHost,
            VmBackupScheduler vmScheduler,
            VmInventoryRefresher inventoryRefresher)
        {
            _jobHost = jobHost;
            _vmScheduler = vmScheduler;
            _inventoryRefresher = inventoryRefresher;
        }

        /// <summary>
        /// バックグラウンド処理のメインループ
        /// サービスが開始されると、このメソッドが実行され続ける
        /// </summary>
        /// <param name="stoppingToken">アプリケーション終了時にキャンセル通知を受け取るトークン</param>
        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // コンソールにサービス開始を表示（デバッグ・ログ用）
            Console.WriteLine("BackupWorker Started");
            // AppLoggerにも記録して、ログに"BackupWorker Started"が出るようにする
            AppLogger.Info("BackupWorker Started");
            AppLog.Info("service.start", AppVersionInfo.DisplayVersion);

            // JobHostを開始してジョブ監視および実行を始める
            _jobHost.Start();
            // The scheduler and refresher start after the job host, and the stop calls below use
            // the same order rather than reversing it.
            _vmScheduler.Start();
            _inventoryRefresher.Start();

            // コンソールにJobHost開始を表示（デバッグ・ログ用）
            Console.WriteLine("JobHost Started");

            try
            {
                // サービスが停止される（キャンセルトークン要求）まで、無限に1秒毎にループしてスリープする
                while (!stoppingToken.IsCancellationRequested)
                {
                    // Passing the token makes the delay throw OperationCanceledException as soon
                    // as stop is requested, so shutdown never waits out the rest of the second.
                    await Task.Delay(1000, stoppingToken);
                }
            }
            catch (OperationCanceledException)
            {
                // サービス停止によるキャンセルは正常終了なので、特に対処しない
            }
            catch (Exception ex)
            {
                // サービス異常終了をログに記録してから再スロー
                AppLog.Critical("service.crash", ex, ex.Message);
                // Rethrowing ends ExecuteAsync with the exception, so the stop calls and the stop
                // log entry below are skipped.
                throw;
            }

            // 停止処理：JobHost を停止してリソース解放
            _jobHost.Stop();
            _vmScheduler.Stop();
            _inventoryRefresher.Stop();
            AppLog.Info("service.stop");
        }
    }
}
