"""Runs the built Update.exe as its users do: in a fresh folder with its config and the stand-ins from stubs/, under
the X display in DISPLAY, against a manifest served on 127.0.0.1 by the test, until it exits by itself."""
import hashlib, http.server, os, re, shutil, socket, subprocess, threading, time
import xml.etree.ElementTree as ET
import pytest
from Xlib import X, display
from Xlib.error import XError
from Xlib.protocol import event

ROOT = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
BUILD = os.path.join(ROOT, 'src', 'bin', 'Release', 'net48')
STUB = os.path.join(ROOT, 'stubs', 'bin', 'Release', 'net48', 'Stub.exe')


def until(check, seconds=20):
    end = time.time() + seconds
    while not check() and time.time() < end:
        time.sleep(0.2)
    return check()


def manifest(main={}, service={}):
    def files(tag, named):
        return '<%s>%s</%s>' % (tag, ''.join('<file Version="1.0.0" Checkcode="%s">%s</file>' % (
            hashlib.md5(data).hexdigest(), name) for name, data in named.items()), tag)
    return ('<?xml version="1.0" encoding="utf-8"?><Autoupdater>%s%s</Autoupdater>' % (
        files('main', main), files('service', service))).encode()


class Server:
    """Serves /upd/<name> from files on 127.0.0.1 and records the paths asked for; delay holds each answer back."""
    def __init__(self, files, delay=0):
        self.requests = []
        server = self

        class Handler(http.server.BaseHTTPRequestHandler):
            def do_GET(self):
                path = self.path.split('?')[0]
                server.requests.append(path)
                time.sleep(delay)
                body = files.get(path[len('/upd/'):], b'')
                self.send_response(200)
                self.send_header('Content-Length', str(len(body)))
                self.end_headers()
                self.wfile.write(body)

            def log_message(self, *args):
                pass
        self.httpd = http.server.ThreadingHTTPServer(('127.0.0.1', 0), Handler)
        threading.Thread(target=self.httpd.serve_forever, daemon=True).start()
        self.url = 'http://127.0.0.1:%d/upd/update.xml' % self.httpd.server_port


def closed_url():
    with socket.socket() as s:
        s.bind(('127.0.0.1', 0))
        return 'http://127.0.0.1:%d/upd/update.xml' % s.getsockname()[1]


@pytest.fixture
def app(tmp_path):
    shutil.copytree(BUILD, str(tmp_path), dirs_exist_ok=True)
    for name in ('AutoUpdate.exe', 'MonitorService.exe'):
        shutil.copy(STUB, str(tmp_path / name))
    return tmp_path


def start(app, url, *args):
    config = app / 'Update.exe.config'
    config.write_text(re.sub('key="UpdateUrl" value="[^"]*"', 'key="UpdateUrl" value="%s"' % url, config.read_text()))
    return subprocess.Popen(['mono', 'Update.exe'] + list(args), cwd=str(app), env=dict(os.environ, MONO_IOMAP='all'))


def run(app, url, *args):
    assert start(app, url, *args).wait(60) == 1


def started(app, wanted):
    path = app / 'started.txt'
    lines = lambda: set(path.read_text().splitlines()) if path.exists() else set()
    until(lambda: {'MonitorService.exe'} | wanted <= {line.strip() for line in lines()}, 10)
    return {line.strip() for line in lines()}


def window(name):
    d = display.Display()
    try:
        for w in d.screen().root.query_tree().children:
            try:
                if w.get_full_text_property(d.intern_atom('_NET_WM_NAME')) == name and w.get_attributes().map_state == X.IsViewable:
                    return w.id
            except XError:  # the window was destroyed while the list was read
                pass
    finally:
        d.close()


def close(wid):
    """What a window manager's close button sends."""
    d = display.Display()
    w = d.create_resource_object('window', wid)
    w.send_event(event.ClientMessage(window=w, client_type=d.intern_atom('WM_PROTOCOLS'),
                                     data=(32, [d.intern_atom('WM_DELETE_WINDOW'), X.CurrentTime, 0, 0, 0])))
    d.flush()


def test_no_argument_shows_the_window(app):
    proc = start(app, closed_url())
    try:
        assert until(lambda: window('AutoUpdate'))
    finally:
        proc.kill()


def test_no_server_logs_each_try_and_starts_the_program(app):
    run(app, closed_url())
    assert (app / 'Update.log').read_text(encoding='utf-8-sig').count('ERROR 下载更新信息配置文件出错') == 3
    assert 'AutoUpdate.exe' in started(app, {'AutoUpdate.exe'})


def test_fetches_only_missing_changed_or_new_files_of_the_chosen_list(app):
    for name in ('same.bin', 'old.bin'):
        (app / name).write_bytes(name.encode())
    (app / 'update.xml').write_bytes(manifest(service={'same.bin': b'', 'old.bin': b'', 'gone.bin': b''}))
    files = {'same.bin': b'same.bin', 'old.bin': b'changed', 'gone.bin': b'gone', 'new.bin': b'new', 'main.bin': b'main'}
    files['update.xml'] = manifest(main={'main.bin': b'main'}, service={n: files[n] for n in ('same.bin', 'old.bin', 'gone.bin', 'new.bin')})
    server = Server(files)
    run(app, server.url, '/Type=serviceup')
    assert sorted(set(server.requests) - {'/upd/update.xml'}) == ['/upd/gone.bin', '/upd/new.bin', '/upd/old.bin']
    assert (app / 'old.bin').read_bytes() == b'changed'


def test_first_run_downloads_every_file_and_saves_the_servers_manifest(app):
    files = {'a.bin': os.urandom(300000), 'b.dll': os.urandom(1000)}
    files['update.xml'] = manifest(main=dict(files))
    run(app, Server(files).url)
    for name, data in files.items():
        if name != 'update.xml':
            assert (app / name).read_bytes() == data
    assert ET.canonicalize(from_file=str(app / 'update.xml'), strip_text=True) == ET.canonicalize(files['update.xml'].decode(), strip_text=True)


@pytest.mark.parametrize('arg, program', [('/Type=startup', {'AutoUpdate.exe startup'}),
                                          ('/Type=serviceup', set()), ('/Type=other', {'AutoUpdate.exe'})])
def test_starts_the_program_of_the_update_type_and_the_monitor_service(app, arg, program):
    run(app, Server({'update.xml': manifest()}).url, arg)
    assert started(app, program) - {'MonitorService.exe'} == program


def test_closing_asks_no_goes_on_yes_ends(app):
    proc = start(app, Server({}, delay=30).url)
    try:
        for key in ('n', 'y'):
            close(until(lambda: window('AutoUpdate')))
            dialog = until(lambda: window('警告'))
            assert dialog and proc.poll() is None
            subprocess.run(['xdotool', 'key', '--window', str(dialog), key], check=True)
            assert until(lambda: not window('警告'), 5)
        proc.wait(5)  # else the update would run on for 20 s; Mono may crash finalizing the dialog on exit
    finally:
        proc.kill()
