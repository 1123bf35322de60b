/*
 * The service's start: a generic host (a Windows service on Windows, a console program elsewhere)
 * with every part registered once, and each background worker started from that same instance.
 * A worker whose Windows host is missing stops alone; the others go on.
 */
using Syvenia.Core;
using ValtaLio;
using ValtaLio.Api;
using ValtaLio.Audit;
using ValtaLio.Backup;
using ValtaLio.Handover;
using ValtaLio.Messages;
using ValtaLio.Net;
using ValtaLio.Printing;
using ValtaLio.Scan;
using ValtaLio.Space;
using ValtaLio.Work;

var builder = Host.CreateApplicationBuilder(args);
builder.Services.AddWindowsService(o => o.ServiceName = AppInfo.ServiceName);
builder.Services.Configure<HostOptions>(o => o.BackgroundServiceExceptionBehavior = BackgroundServiceExceptionBehavior.Ignore);

foreach (var type in new[]
         {
             typeof(CompanyStore), typeof(CompanyJoiner), typeof(ServiceState), typeof(ShareIndex), typeof(Transfers),
             typeof(MessageStore), typeof(SharedSpace), typeof(SpaceClient), typeof(ExternalBackup), typeof(DestroyLog),
             typeof(UsbGuard), typeof(AccessLog), typeof(WorkLog), typeof(ManagePlan), typeof(HandoverWorker),
             typeof(LocalPrinters), typeof(PcChecks), typeof(UpdateClient), typeof(IpcJobs),
             typeof(PipeServer), typeof(PeerNetwork), typeof(ScanInbox), typeof(UpdateWorker), typeof(VirtualPrinters),
             typeof(DiskMonitor), typeof(PeerBackup), typeof(AccessAnchors), typeof(LogonLog), typeof(UsbApproval),
             typeof(PeerEndpoint),
         })
{
    builder.Services.AddSingleton(type);
    if (type.IsAssignableTo(typeof(BackgroundService)))
        builder.Services.AddSingleton(sp => (IHostedService)sp.GetRequiredService(type));
}

builder.Build().Run();
