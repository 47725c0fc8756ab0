/*
 * Keeps a process-wide registry of write-admission hosts and returns the first admission any live
 * host grants for an editor context. Hosts are held by weak references, so registering one does
 * not keep it alive. Registering a host that is already present, compared by reference, does
 * nothing. Resolve copies the live hosts under the lock and queries them after releasing it, so a
 * host's TryGetAdmission never runs while s_gate is held. Registration order decides which host
 * wins.
 */
using Beutl.Extensibility;

namespace Beutl.Editor.VersionControl;

/// <summary>Finds the host that governs a specific Editor intervention without constructing editor internals.</summary>
internal static class HostProjectFileWriteAdmission
{
    private static readonly object s_gate = new();
    private static readonly List<WeakReference<IProjectFileWriteAdmissionHost>> s_hosts = [];

    public static void RegisterHost(IProjectFileWriteAdmissionHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        lock (s_gate)
        {
            // Collected hosts are pruned on every call, so the list does not grow with dead
            // entries.
            s_hosts.RemoveAll(reference => !reference.TryGetTarget(out _));
            foreach (WeakReference<IProjectFileWriteAdmissionHost> reference in s_hosts)
            {
                if (reference.TryGetTarget(out IProjectFileWriteAdmissionHost? registered) && ReferenceEquals(registered, host))
                    return;
            }

            s_hosts.Add(new(host));
        }
    }

    public static IProjectFileWriteAdmission? Resolve(IEditorContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        IProjectFileWriteAdmissionHost[] hosts;
        lock (s_gate)
        {
            s_hosts.RemoveAll(reference => !reference.TryGetTarget(out _));
            hosts = new IProjectFileWriteAdmissionHost[s_hosts.Count];
            int length = 0;
            foreach (WeakReference<IProjectFileWriteAdmissionHost> reference in s_hosts)
            {
                if (reference.TryGetTarget(out IProjectFileWriteAdmissionHost? host))
                    hosts[length++] = host;
            }

            // A host can be collected between pruning and TryGetTarget, so the array is trimmed to
            // the hosts actually captured.
            Array.Resize(ref hosts, length);
        }

        foreach (IProjectFileWriteAdmissionHost host in hosts)
        {
            if (host.TryGetAdmission(context) is { } admission)
                return admission;
        }

        return null;
    }
}
