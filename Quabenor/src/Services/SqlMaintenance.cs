/*
 * Defines a media item's watchlist and hidden flags with lookup by field, and a maintenance probe
 * result carrying the stage, its findings, and optional size and count figures that default to
 * zero.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace FusePlayer.Services;

/// <summary>主列表的一位是否属于某个用户；保持最小形状，方便测试锁定绑定口径。</summary>
public readonly record struct MediaUserState(string MediaId, bool Watchlist, bool Hidden)
{
    /// <summary>
    /// Any field other than Watchlist or Hidden, including an undefined enum value, returns false
    /// instead of throwing.
    /// </summary>
    public bool ValueOf(MediaUserStateField field)
        => field switch
        {
            MediaUserStateField.Watchlist => Watchlist,
            MediaUserStateField.Hidden => Hidden,
            _ => false
        };
}

/// <summary>维护阶段每次同时交回快照与事件，避免调用方把探测、结算和日志拆成各自重复的结果口径。</summary>
internal sealed record SqlMaintenanceProbeResult(
    SqlMaintenanceStage Stage,
    IReadOnlyList<SqlMaintenanceFinding> Findings,
    long DatabaseBytes = 0,
    long WalBytes = 0,
    long MediaCount = 0,
    long ReclaimableBytes = 0,
    bool Changed = false);
