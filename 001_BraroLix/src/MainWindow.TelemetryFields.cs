/*
 * Declares two fields: a telemetry token that starts as an empty string and a TCP retransmission
 * baseline that starts at -1, below any count.
 */

namespace BraroLix;

public partial class MainWindow
{
    private string _telemetryToken = "";
    private long _streamTcpRetransBaseline = -1;
}
