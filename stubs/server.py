"""Stand-in for the two outside servers, on this machine: the skills service
(https://skills-server.example, a licence server that always refuses activation)
and the update site (https://updates.example).

Usage: python3 server.py CERT KEY SITE_FOLDER VERSION
SITE_FOLDER holds SkillClient.exe and SkillManagerSetup.exe; update.json is made
from them at start and signed with publisher.pem beside this file."""
import base64, hashlib, json, os, ssl, sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric import padding

cert, key, site, version = sys.argv[1:5]
here = os.path.dirname(os.path.abspath(__file__))


def sha256(name):
    with open(os.path.join(site, name), 'rb') as f:
        return hashlib.sha256(f.read()).hexdigest()


with open(os.path.join(here, 'publisher.pem'), 'rb') as f:
    publisher = serialization.load_pem_private_key(f.read(), None)
update = {'version': version, 'SkillManagerSetup.exe': sha256('SkillManagerSetup.exe'),
          'SkillClient.exe': sha256('SkillClient.exe')}
message = '|'.join([version, update['SkillManagerSetup.exe'], update['SkillClient.exe']]).encode()
update['signature'] = base64.b64encode(publisher.sign(message, padding.PKCS1v15(), hashes.SHA256())).decode()
with open(os.path.join(site, 'update.json'), 'w') as f:
    json.dump(update, f)


def answer(request):
    """Verifies the signed body; the licence server never activates a device."""
    try:
        public = base64.b64decode(request['public'])
        body = base64.b64decode(request['body'])
        serialization.load_der_public_key(public).verify(
            base64.b64decode(request['signature']), body, padding.PKCS1v15(), hashes.SHA256())
        operation = json.loads(body)['operation']
    except Exception:
        return {'error': 'Подпись запроса не прошла проверку.'}
    if operation == 'activate':
        return {'error': 'Код активации не принят.'}
    return {'activation': 'required', 'device': hashlib.sha256(public).hexdigest()[:12].upper()}


class Handler(BaseHTTPRequestHandler):
    def send(self, status, data, kind):
        self.send_response(status)
        self.send_header('Content-Type', kind)
        self.send_header('Content-Length', str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_POST(self):
        if self.path != '/client/v1':
            return self.send(404, b'', 'text/plain')
        try:
            request = json.loads(self.rfile.read(int(self.headers.get('Content-Length', 0))))
        except ValueError:
            request = {}
        self.send(200, json.dumps(answer(request), ensure_ascii=False).encode(), 'application/json')

    def do_GET(self):
        name = self.path[len('/download/'):]
        if not self.path.startswith('/download/') or name not in ('update.json', 'SkillClient.exe'):
            return self.send(404, b'', 'text/plain')
        with open(os.path.join(site, name), 'rb') as f:
            self.send(200, f.read(), 'application/octet-stream')


server = ThreadingHTTPServer(('127.0.0.1', 443), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
