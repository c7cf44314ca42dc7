using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace TelviNix
{
    /// <summary>
    /// The connection servers (host:port) PCs are sent to, from a comma-separated list; Next()
    /// hands them out in turn.
    /// </summary>
    public class WebSocketEndpointManager
    {
        private readonly List<string> _endpoints;
        private int _next = -1;

        public WebSocketEndpointManager(string endpoints)
        {
            _endpoints = (endpoints ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        }

        public List<string> GetEndpoints()
        {
            return new List<string>(_endpoints);
        }

        public string Next()
        {
            if (_endpoints.Count == 0)
            {
                return null;
            }
            int turn = Interlocked.Increment(ref _next) & int.MaxValue;
            return _endpoints[turn % _endpoints.Count];
        }
    }
}
