#!/usr/bin/env python3
"""Stands in for a shipping scale, which these machines lack.

It answers the request that the library's class for --model sends with the frame that class parses,
carrying --weight and --unit (frames without a unit field carry the weight alone), on a TCP port of
127.0.0.1 or on a pseudo-terminal linked as COMn in the current directory, the name the library opens
for comPort n under Mono. With --cuts it sends the answer in pieces, cut at those positions, with a
pause between them, as a line may deliver it; with --hang-up as well (TCP) it sends only the first piece
and closes the connection. Model 19 sends its frame every 200 ms without a request; model -1, the test
scale, only needs a port that opens. It prints "ready" once it listens and serves until it is ended.

  python3 stubs/scale.py --model ID --weight W [--unit kg|g|t|lb] [--cuts N,N... [--hang-up]] (--tcp PORT | --com N)
"""
import argparse
import os
import select
import socket
import socketserver
import sys
import termios
import time
import tty

# model: the request its class sends (None: it sends nothing)
REQUESTS = {1: "<RN>\n", 2: "$\n", 3: "SI\r\n", 4: "<FP01>", 5: "s\r\n", 6: "s\r\n", 7: "s", 8: "\x1bP",
            9: "\x07", 10: "s\r\n", 11: "<RN>", 12: "IP\r\n", 13: "q%\r\n", 14: "SI\r\n", 15: "S\r\n\0",
            16: "S\r\n", 17: "<GB1>", 18: "S\r\n", 19: None, 20: "<FP>", -1: None}


def frame(model, weight, unit):
    """The answer of the scale for model, in the layout its class reads."""
    if model in (1, 11):
        return "<00" + " " * 36 + weight.rjust(8) + unit.ljust(2) + ">\r\n"
    if model == 2:
        return "ST" + weight + "\r\n"
    if model in (3, 14, 15, 16):
        return "S S" + weight.rjust(10) + " " + unit + "\r\n"
    if model == 4:
        return "01" + weight.rjust(10) + ">"
    if model in (5, 6, 10):
        return "ST,+" + weight.rjust(8) + " " + unit.ljust(2) + " \r\n"
    if model in (7, 18):
        return "ST,GS" + weight.rjust(8) + unit.ljust(2) + "\r\n"
    if model == 8:
        return "+" + weight.rjust(10) + " " + unit + "\r\n"
    if model == 9:
        return "\x02 " + weight.rjust(8) + unit + "\r\n"
    if model == 12:
        return "Gross " + weight + " " + unit + " \r\n"
    if model == 13:
        return weight + " " + unit + "\r\n"
    if model == 17:
        return "<" + weight.rjust(7) + ";      0;" + weight.rjust(7) + "><01;" + unit + ">"
    if model == 19:
        return "1,ST," + weight.rjust(10) + "," + unit + "\r\n"
    if model == 20:
        fields = ["01", "0001", "0000000", "000000", "0000000000", "0000000", "0", unit.ljust(2), weight.rjust(10)]
        return "<" + ";".join(fields) + ">"
    return None


def deliver(pieces, write):
    """Writes the pieces of an answer one by one, with a pause between them so that each arrives alone."""
    for index, piece in enumerate(pieces):
        if index:
            time.sleep(0.1)
        write(piece.encode("latin-1"))


def serve(model, answer, receive, send):
    """Answers each request that arrives through receive() with send(answer), a list of its pieces, until the peer goes."""
    request = REQUESTS[model]
    if request is None:
        while answer is not None:
            send(answer)
            if receive(0.2) is None:
                return
        while receive(None) is not None:
            pass
        return
    pending = ""
    while True:
        data = receive(None)
        if data is None:
            return
        pending += data
        while request in pending:
            pending = pending[pending.index(request) + len(request):]
            send(answer)
        pending = pending[-len(request):]


def serve_tcp(port, model, answer, hang_up):
    class Handler(socketserver.BaseRequestHandler):
        def handle(self):
            if hang_up:
                self.request.recv(1024)
                deliver(answer[:1], self.request.sendall)
                return

            def receive(timeout):
                self.request.settimeout(timeout)
                try:
                    data = self.request.recv(1024)
                except socket.timeout:
                    return ""
                return data.decode("latin-1") if data else None

            serve(model, answer, receive, lambda pieces: deliver(pieces, self.request.sendall))

    socketserver.ThreadingTCPServer.allow_reuse_address = True
    socketserver.ThreadingTCPServer.daemon_threads = True
    server = socketserver.ThreadingTCPServer(("127.0.0.1", port), Handler)
    print("ready", flush=True)
    server.serve_forever()


def serve_com(number, model, answer):
    master, device = os.openpty()
    tty.setraw(device)
    link = "COM%d" % number
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(device), link)

    def receive(timeout):
        if not select.select([master], [], [], timeout)[0]:
            return ""
        return os.read(master, 1024).decode("latin-1")

    def send(pieces):
        # what the port has not read of an earlier answer is gone, as on a line that was not listened to
        termios.tcflush(device, termios.TCIFLUSH)
        deliver(pieces, lambda data: os.write(master, data))

    print("ready", flush=True)
    serve(model, answer, receive, send)


def main():
    parser = argparse.ArgumentParser(description="Stands in for a shipping scale.")
    parser.add_argument("--model", type=int, required=True, choices=sorted(REQUESTS))
    parser.add_argument("--weight", required=True)
    parser.add_argument("--unit", default="kg", choices=["kg", "g", "t", "lb"])
    parser.add_argument("--cuts", type=lambda text: [int(cut) for cut in text.split(",")], default=[])
    parser.add_argument("--hang-up", action="store_true")
    link = parser.add_mutually_exclusive_group(required=True)
    link.add_argument("--tcp", type=int, metavar="PORT")
    link.add_argument("--com", type=int, metavar="N")
    args = parser.parse_args()
    answer = frame(args.model, args.weight, args.unit)
    if answer is not None:
        bounds = [0] + args.cuts + [len(answer)]
        answer = [answer[start:end] for start, end in zip(bounds, bounds[1:])]
    if args.tcp is not None:
        serve_tcp(args.tcp, args.model, answer, args.hang_up)
    else:
        serve_com(args.com, args.model, answer)


if __name__ == "__main__":
    sys.exit(main())
