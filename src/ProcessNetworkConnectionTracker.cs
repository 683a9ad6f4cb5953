/*
 * Turns the once-a-second network probes of the game process into the server-link state the
 * dashboard shows: Connected while it holds an established connection, Disconnected when it is
 * not running or has held none for a few probes in a row (a reconnect is not a loss), and the
 * state so far when a probe could not read the tables.
 */
namespace GameAuto;

internal sealed class ProcessNetworkConnectionTracker
{
    private const int ProbesBeforeDisconnected = 3;
    private ServerConnectionState _state = ServerConnectionState.Checking;
    private int _probesWithoutConnection;

    public ServerConnectionState Observe(ProcessNetworkConnectionObservation observation)
    {
        if (observation.Error is not null)
        {
            return _state;
        }

        if (!observation.ProcessFound)
        {
            _probesWithoutConnection = ProbesBeforeDisconnected;
            return _state = ServerConnectionState.Disconnected;
        }

        if (observation.EstablishedConnections > 0)
        {
            _probesWithoutConnection = 0;
            return _state = ServerConnectionState.Connected;
        }

        if (++_probesWithoutConnection >= ProbesBeforeDisconnected)
        {
            _state = ServerConnectionState.Disconnected;
        }

        return _state;
    }

    public void Reset()
    {
        _state = ServerConnectionState.Checking;
        _probesWithoutConnection = 0;
    }
}
