#!/usr/bin/env python3
"""Stand-in for the phone app at the other end of EVRINOR PC's Bluetooth RFCOMM link.

Usage: phone.py PORT. It listens on that loopback port (the port of the paired phone in the
Windows Runtime stand-in's phones.json), answers the PC's hello, prints each state and ack, pings
every 4 s, and sends the words typed on standard input: playPause, previous, next, repeat or
shuffle as a command, bye to end the link and stop. After a link ends it serves the next one."""
import json, socket, sys, threading

link = None  # the connection being served: socket and session
seen = 0     # sequence of the newest state received
next_id = 0  # id of the last command sent; rises across links
lock = threading.Lock()


def send(packet):
    with lock:
        try:
            if link:
                link["socket"].sendall((json.dumps(dict(packet, protocol=1, session=link["session"]), ensure_ascii=False) + "\n").encode())
        except OSError as error:
            print("phone: could not send: %s" % error, flush=True)


def ping(current):
    while not current["ended"].wait(4):
        send({"type": "ping"})


def serve(port):
    global link, seen
    server = socket.create_server(("127.0.0.1", port))
    print("phone: listening on 127.0.0.1:%d" % port, flush=True)
    while True:
        conn, _ = server.accept()
        current = {"socket": conn, "session": None, "ended": threading.Event()}
        print("phone: PC connected", flush=True)
        try:
            for line in conn.makefile("rb"):
                packet = json.loads(line)
                kind = packet.get("type")
                if kind == "hello" and current["session"] is None:
                    current["session"] = packet["session"]
                    print("phone: hello from %s (version %s)" % (packet.get("pc"), packet.get("version")), flush=True)
                    with lock:
                        link = current
                    send({"type": "hello"})
                    threading.Thread(target=ping, args=(current,), daemon=True).start()
                elif kind == "state":
                    seen = packet["sequence"]
                    print("phone: state %(sequence)s · %(source)s · %(title)s · %(playback)s · repeat %(repeat)s · shuffle %(shuffle)s" % packet, flush=True)
                elif kind == "ack":
                    print("phone: ack %(id)s ok %(ok)s %(message)s" % packet, flush=True)
        except (OSError, ValueError) as error:
            print("phone: link broke: %s" % error, flush=True)
        current["ended"].set()
        with lock:
            if link is current:
                link = None
        conn.close()
        print("phone: link ended", flush=True)


def main():
    global next_id
    threading.Thread(target=serve, args=(int(sys.argv[1]),), daemon=True).start()
    for word in sys.stdin:
        word = word.strip()
        if word in ("playPause", "previous", "next", "repeat", "shuffle"):
            next_id += 1
            send({"type": "command", "id": next_id, "command": word, "seenSequence": seen})
        elif word == "bye":
            send({"type": "bye"})
            return
        elif word:
            print("phone: unknown word %s" % word, flush=True)


if __name__ == "__main__":
    main()
