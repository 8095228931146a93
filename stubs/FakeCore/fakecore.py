#!/usr/bin/env python3
"""Stand-in for the outside cores GarteRio starts, which can't be had here: xray.exe (Xray-core),
sing-box.exe (sing-box) and tg-ws-proxy.exe (tg-ws-proxy-rs, the Telegram WebSocket bridge).

The tests copy this file under a core's name; it plays the core its file name says. It reads the
arguments (and for Xray and sing-box the config file) the app hands that core, refuses what the core
refuses, listens where the core would, logs to stderr and stays up until it is killed. It listens on
loopback (127.0.0.1) only, accepts connections and closes them, and opens no connection itself."""
import json
import os
import socket
import sys
import threading
import time

XRAY_FORMATS = ("json", "toml", "yaml", "auto")  # Xray's run -format values


def log(line):
    print(line, file=sys.stderr, flush=True)


def fail(line, code):
    log(line)
    sys.exit(code)


def option(args, *names):
    for i, a in enumerate(args[:-1]):
        if a in names:
            return args[i + 1]
    return None


def inbound_ports(config_path):
    with open(config_path, encoding="utf-8") as f:
        config = json.load(f)
    ports = []
    for inbound in config.get("inbounds", []):
        if inbound.get("type") == "tun":
            continue  # the TUN adapter needs the Wintun driver, which the stand-in can't open: it only stays up
        # Xray's "port", sing-box's "listen_port": the app writes some sing-box keys through its hidden
        # string table, so the inbound's first whole-number field is taken.
        port = next((v for v in inbound.values() if isinstance(v, int) and not isinstance(v, bool)), None)
        if port:
            ports.append(port)
    return ports


def core_ports(name, args):
    if name.startswith("tg-ws-proxy"):
        # The listen port is the one number among the arguments (the flag names are hidden strings here).
        port = next((a for a in args if a.isdigit()), None)
        if port is None:
            fail("error: no port given", 2)
        return [int(port)]
    if not args or args[0] != "run":
        fail(f"{name}: unknown command; usage: run -c <config>", 1)
    config = option(args, "-c", "-config", "--config")
    if config is None:
        fail(f"{name}: no config given (-c)", 1)
    if name.startswith("xray"):
        fmt = option(args, "-format", "--format")
        if fmt is not None and fmt not in XRAY_FORMATS:
            fail(f"Failed to start: main: unknown format: {fmt} (use one of {', '.join(XRAY_FORMATS)})", 23)
    try:
        return inbound_ports(config)
    except (OSError, ValueError) as e:
        fail(f"{name}: failed to load config {config}: {e}", 23)


def serve(listener):
    while True:
        conn, peer = listener.accept()
        log(f"accepted {peer[0]}:{peer[1]}")
        conn.close()


def main():
    name = os.path.basename(sys.argv[0]).lower()
    for port in core_ports(name, sys.argv[1:]):
        listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        try:
            listener.bind(("127.0.0.1", port))
        except OSError as e:
            fail(f"listen 127.0.0.1:{port}: {e}", 1)
        listener.listen()
        threading.Thread(target=serve, args=(listener,), daemon=True).start()
        log(f"{name} started, listening on 127.0.0.1:{port}")
    log(f"{name} running")
    while True:
        time.sleep(3600)


if __name__ == "__main__":
    main()
