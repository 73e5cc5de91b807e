/*
 * Serializable records: a host with display name and display host, holding a list of endpoint
 * checks that each give WssUrl, TcpUrl and TcpPort.
 */
using System.Collections.Generic;

[System.Serializable]
public class HostCheckItem {
    public string DisplayName { get; set; }
    public string DisplayHost { get; set; }
    public List<EndpointCheckItem> Checks { get; set; }
}

[System.Serializable]
public class EndpointCheckItem {
    public string WssUrl { get; set; }
    public string TcpUrl { get; set; }
    public int TcpPort { get; set; }
}
