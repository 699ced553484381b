#!/usr/bin/env python3
"""Stand-in for the three servers ElnoVan calls, on one port: the central updates service
(api/WSMain/... under ServerMicroIOUpdatesUrl), the vendor API (WSMain/... under ApiUrl) and
the local updates server (any other GET: a file under DIR).

State comes from DIR/establishments.json, per establishment id: apps (ApplicationId,
ApplicationName, Version: the version ordered for it), queries and tasks (Key, Value). It is held
in memory and changed by the calls. Every request is printed as one line.

    python3 stubs/updates_server.py [--port 1508] [--data DIR]
"""
import argparse
import json
import os
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qsl, unquote, urlsplit

DATA = None
STATE = {}
INSTALLED = {}
SYSTEM_INFO = {}
RESULTS = {}
LOGS = {}
PRINT_LOCK = threading.Lock()


def ok(value=None):
    return {'Ok': True, 'Message': None, 'Value': value}


def error(message):
    return {'Ok': False, 'Message': message, 'Value': None}


def version(text):
    return tuple(int(part) for part in str(text).split('.'))


def find_app(euid, application_id):
    apps = STATE.get(euid, {}).get('apps', [])
    return next((app for app in apps if app['ApplicationId'] == application_id), None)


def info_apps(query, body):
    if query.get('euid') not in STATE:
        return error('Estabelecimento desconhecido')
    return ok(STATE[query['euid']]['apps'])


def version_to_update(query, body):
    euid, application_id, current = query.get('euid'), query.get('applicationid'), query.get('currentverion')
    INSTALLED[(euid, application_id)] = current
    app = find_app(euid, application_id)
    if app is None or version(app['Version']) <= version(current):
        return error('Sem versão para atualizar')
    return ok(app['Version'])


def need_for_update(query, body):
    app = find_app(query.get('euid'), query.get('applicationid'))
    installed = INSTALLED.get((query.get('euid'), query.get('applicationid')))
    if app is None or (installed is not None and version(installed) == version(app['Version'])):
        return error('Aplicação atualizada')
    return ok([app])


def mark_as_updated(query, body):
    euid, application_id = body['EstabelecimentoUID'], body['ApplicationId']
    if find_app(euid, application_id) is None:
        return error('Aplicação desconhecida')
    parts = [body['VersionMajor'], body['VersionMinor'], body['VersionBuild'], body['VersionRevision']]
    INSTALLED[(euid, application_id)] = '.'.join(str(part) for part in parts if part >= 0)
    return ok()


def save_system_info(query, body):
    SYSTEM_INFO[query.get('euid')] = body
    return ok()


def pedidos(query, body):
    establishment = STATE.get(query.get('euid'), {})
    return {'Queries': establishment.get('queries', []), 'Tasks': establishment.get('tasks', [])}


def mark_executed(kind):
    def mark(query, body):
        for euid, establishment in STATE.items():
            for item in establishment.get(kind, []):
                if str(item['Key']) == query.get('id'):
                    establishment[kind].remove(item)
                    RESULTS[(kind, item['Key'])] = (query.get('ok'), body)
                    return ok()
        return error('Pedido desconhecido')
    return mark


def update_log(query, body):
    LOGS.setdefault(query.get('estabelecimentouid'), []).append(body)
    return ok()


CALLS = {
    ('GET', 'GetInfoAppsByEstablishment'): info_apps,
    ('GET', 'GetVersionToUpdateByApplication'): version_to_update,
    ('GET', 'CheckNeedForUpdateByApplication'): need_for_update,
    ('POST', 'MarkAsUpdated'): mark_as_updated,
    ('POST', 'SaveSystemInfo'): save_system_info,
    ('GET', 'GetPedidoPorEstabelecimento'): pedidos,
    ('POST', 'QueryEstabelecimentoMarcarComoExecutada'): mark_executed('queries'),
    ('POST', 'TaskEstabelecimentoMarcarComoExecutada'): mark_executed('tasks'),
    ('POST', 'UpdateLog'): update_log,
}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        self.answer('GET')

    def do_POST(self):
        self.answer('POST')

    def answer(self, method):
        url = urlsplit(self.path)
        query = {key.lower(): value for key, value in parse_qsl(url.query)}
        body = self.read_body().decode('utf-8-sig')
        with PRINT_LOCK:
            print(method, self.path, body, flush=True)
        parts = [unquote(part) for part in url.path.strip('/').split('/')]
        if parts[:2] == ['api', 'WSMain'] and (method, parts[-1]) in CALLS:
            reply = CALLS[(method, parts[-1])](query, json.loads(body) if body else None)
            self.send(200, json.dumps(reply).encode('utf-8'), 'application/json; charset=utf-8')
            return
        path = os.path.join(DATA, *parts)
        if method == 'GET' and parts[0] != 'api' and os.path.isfile(path):
            with open(path, 'rb') as file:
                self.send(200, file.read(), 'application/octet-stream')
            return
        self.send(404, b'', 'text/plain')

    def read_body(self):
        if self.headers.get('Transfer-Encoding', '').lower() != 'chunked':
            return self.rfile.read(int(self.headers.get('Content-Length') or 0))
        body = b''
        while True:
            size = int(self.rfile.readline().split(b';')[0], 16)
            body += self.rfile.read(size)
            self.rfile.readline()
            if size == 0:
                return body

    def send(self, status, content, content_type):
        self.send_response(status)
        self.send_header('Content-Type', content_type)
        self.send_header('Content-Length', str(len(content)))
        self.end_headers()
        self.wfile.write(content)

    def log_message(self, format, *args):
        pass


def main():
    global DATA
    parser = argparse.ArgumentParser()
    parser.add_argument('--port', type=int, default=1508)
    parser.add_argument('--data', default=os.path.join(os.path.dirname(os.path.abspath(__file__)), 'data'))
    args = parser.parse_args()
    DATA = args.data
    with open(os.path.join(DATA, 'establishments.json'), encoding='utf-8') as file:
        STATE.update(json.load(file))
    ThreadingHTTPServer(('127.0.0.1', args.port), Handler).serve_forever()


if __name__ == '__main__':
    main()
