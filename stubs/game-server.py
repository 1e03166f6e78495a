#!/usr/bin/env python3
"""Stand-in for the SOLBELOR game servers (not the real game): it only accepts and closes TCP
connections on 127.0.0.1, ports 5001 (Login), 5029 (Field) and 5502 (Agent), until stopped, so the
launcher's readiness probe finds the services open. Map game.example to 127.0.0.1 in the hosts file
to point the launcher at it."""
import socket, threading

PORTS = (5001, 5029, 5502)


def accept(listener):
    while True:
        connection, _ = listener.accept()
        connection.close()


def main():
    threads = []
    for port in PORTS:
        listener = socket.socket(socket.AF_INET, socket.SOCK_STREAM)
        listener.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
        listener.bind(("127.0.0.1", port))
        listener.listen(16)
        threads.append(threading.Thread(target=accept, args=(listener,), daemon=True))
    for thread in threads:
        thread.start()
    print("game-server stand-in on 127.0.0.1 ports " + ", ".join(map(str, PORTS)), flush=True)
    threading.Event().wait()


if __name__ == "__main__":
    main()
