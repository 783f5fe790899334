#!/usr/bin/env python3
# Stand-in for the public-IP echo service (https://api.ipify.org) that Mimic's VpnEngine asks for
# the machine's public address. Serves HTTP on 127.0.0.1:<port> (argument, default 8765; 0 picks a
# free port) and prints the port. Every GET is answered with the remote host of the tunnel that
# stubs/openvpn/openvpn holds open (state file MIMIC_VPN_STATE, as there), or, with no live tunnel, with
# this stand-in's own fixed "disconnected" address.
import http.server, os, sys, tempfile

HOME = "203.0.113.1"

def public_ip():
    state = os.environ.get("MIMIC_VPN_STATE") or os.path.join(tempfile.gettempdir(), "mimic-vpn-state")
    try:
        with open(state) as f:
            pid, host = f.read().split()
        with open(f"/proc/{pid}/stat") as f:
            alive = f.read().rsplit(") ", 1)[1][0] != "Z"
    except (OSError, ValueError, IndexError):
        return HOME
    return host if alive else HOME

class Echo(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = public_ip().encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass

server = http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 8765), Echo)
print(server.server_address[1], flush=True)
server.serve_forever()
