#!/usr/bin/python3
# Stand-in for the mail server that ProductController.SendPasswordResetRequest sends to (not rebuilt): SMTP with
# STARTTLS (the certificate CERT with its key KEY) and AUTH PLAIN/LOGIN, which, like the real one, accepts mail
# only from a client that has started TLS and logged in (any credentials). Each message received is stored as
# ROOT/mail/<time>.eml. Usage: smtp.py ROOT PORT CERT KEY
import base64, os, socketserver, ssl, sys, time


class Session(socketserver.StreamRequestHandler):
    def reply(self, text):
        self.wfile.write((text + '\r\n').encode())
        self.wfile.flush()

    def read(self):
        return self.rfile.readline().decode('utf-8', 'replace').rstrip('\r\n')

    def handle(self):
        tls = user = None
        self.reply('220 Oblevan mail stand-in')
        while True:
            line = self.read()
            verb, _, argument = line.partition(' ')
            verb = verb.upper()
            if verb in ('EHLO', 'HELO'):
                self.reply('250-localhost\r\n' + ('' if tls else '250-STARTTLS\r\n') + '250 AUTH PLAIN LOGIN')
            elif verb == 'STARTTLS' and not tls:
                self.reply('220 Ready to start TLS')
                tls = self.server.context.wrap_socket(self.request, server_side=True)
                self.rfile, self.wfile = tls.makefile('rb'), tls.makefile('wb')
            elif verb == 'AUTH' and tls:
                mechanism, _, initial = argument.partition(' ')
                if mechanism.upper() == 'LOGIN':
                    self.reply('334 VXNlcm5hbWU6')
                    user = base64.b64decode(self.read()).decode()
                    self.reply('334 UGFzc3dvcmQ6')
                    self.read()
                else:
                    if not initial:
                        self.reply('334 ')
                        initial = self.read()
                    user = base64.b64decode(initial).split(b'\0')[1].decode()
                self.reply('235 Authentication successful')
            elif verb in ('MAIL', 'RCPT'):
                self.reply('250 OK' if user else '530 Client not authenticated')
            elif verb == 'DATA' and user:
                self.reply('354 End data with <CR><LF>.<CR><LF>')
                lines = []
                while (line := self.read()) != '.':
                    lines.append(line[1:] if line.startswith('.') else line)
                name = os.path.join(self.server.root, 'mail', time.strftime('%Y%m%d-%H%M%S-') + str(time.time_ns() % 10**9) + '.eml')
                with open(name, 'w') as f:
                    f.write('\n'.join(lines) + '\n')
                self.reply('250 Queued')
            elif verb in ('RSET', 'NOOP'):
                self.reply('250 OK')
            elif verb == 'QUIT':
                self.reply('221 Bye')
                return
            elif not line:
                return
            else:
                self.reply('503 Bad sequence of commands')


if __name__ == '__main__':
    root, port, cert, key = sys.argv[1:5]
    os.makedirs(os.path.join(root, 'mail'), exist_ok=True)
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer(('127.0.0.1', int(port)), Session)
    server.root = root
    server.context = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
    server.context.load_cert_chain(cert, key)
    # Mono 6.8's TLS (BoringSSL) signs the handshake only in ways that OpenSSL 3 refuses at its default level.
    server.context.set_ciphers('DEFAULT:@SECLEVEL=0')
    server.serve_forever()
