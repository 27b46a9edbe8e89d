/*
 * Declares the nested state records for mobile video conversions and watched-state changes. Each
 * conversion and each watch plan gets its own random id when created, and later code fills in
 * their mutable fields.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.InteropServices;
using System.Web;
using System.Windows;
using FusePlayer.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QRCoder;
namespace FusePlayer.Services;

internal static partial class QuabenorMobileApi
{
    private sealed class MobileVideoConversion(string session,string library,(string original,long size,DateTime stamp)original,MobileVideoPresentation presentation,long duration)
    {
        public string Session=>session;
        public string Library=>library;
        public (string original,long size,DateTime stamp)Original=>original;
        public MobileVideoPresentation Presentation=>presentation;
        public long Duration=>duration;
        /// <summary>
        /// Format "N" yields 32 hex digits with no hyphens.
        /// </summary>
        public string Id { get; }=Guid.NewGuid().ToString("N");
        /// <summary>
        /// This source cancels itself one hour after the record is built, even if nothing else
        /// cancels it.
        /// </summary>
        public CancellationTokenSource Cancellation { get; }=new(TimeSpan.FromHours(1));
        public DateTime Touched=DateTime.UtcNow;
        /// <summary>
        /// Starts at -1 rather than 0, so "not yet reported" differs from a reported 0.
        /// </summary>
        public int Percent=-1;
        public int Status;
        public (string path,long size,DateTime stamp)? Output;
        public bool Finished;
    }
    internal sealed class MobileWatchCommand
    {
        public string? Token { get; init; }
        /// <summary>
        /// Nullable, so an omitted value stays distinct from false.
        /// </summary>
        public bool? Watched { get; init; }
    }
    private sealed class WatchPlan(LocalAccounts.MobileWatchSelection selection,LocalAccounts.MobileWatchItem[]before)
    {
        internal readonly string Token=Guid.NewGuid().ToString("N");
        /// <summary>
        /// Fixed at construction as ten minutes after creation, in UTC.
        /// </summary>
        internal readonly DateTime Expires=DateTime.UtcNow.AddMinutes(10);
        internal readonly LocalAccounts.MobileWatchSelection Selection=selection;
        internal readonly LocalAccounts.MobileWatchItem[]Before=before;
        internal LocalAccounts.MobileWatchItem[]? After;
        internal string? Journal;
        internal bool? AppliedValue;
        internal string Status="prepared";
    }
}
