/*
 * Tells whether the game holds a link to its server: how many ESTABLISHED TCP connections
 * (IPv4 and IPv6) the target process owns, read from the system TCP tables of iphlpapi.dll, or
 * that the process is not running. The run loop calls Probe once a second outside any try/catch,
 * so it never throws; a failure to read the tables comes back as the observation's Error.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace GameAuto;

internal sealed record ProcessNetworkConnectionObservation(
    bool ProcessFound,
    int EstablishedConnections,
    string? Error = null);

internal interface IProcessNetworkConnectionProbe
{
    ProcessNetworkConnectionObservation Probe(string targetProcess);
}

internal sealed class WindowsProcessNetworkConnectionProbe : IProcessNetworkConnectionProbe
{
    private const int AddressFamilyIPv4 = 2;
    private const int AddressFamilyIPv6 = 23;
    private const int TableOwnerPidAll = 5;
    private const uint ErrorInsufficientBuffer = 122;
    private const int StateEstablished = 5;

    public ProcessNetworkConnectionObservation Probe(string targetProcess)
    {
        try
        {
            var processIds = WindowHelper.FindProcessIds(targetProcess);
            if (processIds.Count == 0)
            {
                return new ProcessNetworkConnectionObservation(false, 0);
            }

            // Row layouts: MIB_TCPROW_OWNER_PID is 24 bytes with the state first and the PID at
            // 20; MIB_TCP6ROW_OWNER_PID is 56 bytes with the state at 48 and the PID at 52.
            var established =
                CountEstablished(AddressFamilyIPv4, 24, 0, 20, processIds) +
                CountEstablished(AddressFamilyIPv6, 56, 48, 52, processIds);
            return new ProcessNetworkConnectionObservation(true, established);
        }
        catch (Exception exception)
        {
            return new ProcessNetworkConnectionObservation(true, 0, exception.Message);
        }
    }

    private static int CountEstablished(
        int addressFamily,
        int rowSize,
        int stateOffset,
        int processIdOffset,
        HashSet<int> processIds)
    {
        var size = 0;
        var result = GetExtendedTcpTable(IntPtr.Zero, ref size, false, addressFamily, TableOwnerPidAll, 0);
        // Connections may open between the size query and the read, so a too-small buffer is
        // grown to the size the call reports and tried again.
        while (result == ErrorInsufficientBuffer)
        {
            var table = Marshal.AllocHGlobal(size);
            try
            {
                result = GetExtendedTcpTable(table, ref size, false, addressFamily, TableOwnerPidAll, 0);
                if (result == 0)
                {
                    var count = 0;
                    var rows = Marshal.ReadInt32(table);
                    for (var index = 0; index < rows; index++)
                    {
                        var row = table + 4 + index * rowSize;
                        if (Marshal.ReadInt32(row, stateOffset) == StateEstablished &&
                            processIds.Contains(Marshal.ReadInt32(row, processIdOffset)))
                        {
                            count++;
                        }
                    }

                    return count;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(table);
            }
        }

        throw new Win32Exception((int)result);
    }

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(
        IntPtr table,
        ref int size,
        bool order,
        int addressFamily,
        int tableClass,
        uint reserved);
}
