/*
 * Finds a free TCP port by scanning the 99 ports from startPort upward, e.g. 7777 through 7875,
 * and skipping active listeners; returns 0 when all are taken.
 */
using System.Linq;
using System.Net.NetworkInformation;
using UnityEngine;

public class TestConnection : MonoBehaviour
{
    public static int GetOpenPort(int startPort)
    {
        int portStartIndex = startPort;
        var properties = IPGlobalProperties.GetIPGlobalProperties();
        var tcpEndPoints = properties.GetActiveTcpListeners();

        var usedPorts = tcpEndPoints.Select(p => p.Port).ToList();
        int unusedPort = Enumerable.Range(portStartIndex, 99).Where(port => !usedPorts.Contains(port)).FirstOrDefault();
        return unusedPort;
    }
}
