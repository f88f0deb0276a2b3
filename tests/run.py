#!/usr/bin/env python3
# The updater's tests: one a job of shared/JOBS.md that runs here, then the rules the jobs rest on.
# Builds once, then runs the built UpdateForm.exe under Mono in scratch game folders against
# stubs/update-server.py. Needs an X display: xvfb-run -a python3 tests/run.py
import hashlib, json, os, shutil, socket, subprocess, sys, tempfile, time, traceback

TOP = os.path.dirname(os.path.dirname(os.path.abspath(__file__)))
EXE = os.path.join(TOP, "src/bin/Debug/net48/UpdateForm.exe")
GAME = os.path.join(TOP, "stubs/game/bin/Debug/net48/game.exe")
RELEASE = {"data/a.dat": b"new a", "data/b.dat": b"new b"}
procs = []

def start(args, cwd=None, stdout=subprocess.DEVNULL):
    p = subprocess.Popen(args, cwd=cwd, stdout=stdout, stderr=subprocess.DEVNULL, start_new_session=True)
    procs.append(p); return p

def write(folder, files):
    for path, data in files.items():
        os.makedirs(os.path.dirname(os.path.join(folder, path)), exist_ok=True)
        with open(os.path.join(folder, path), "wb") as f: f.write(data)

def read(path):
    with open(path, "rb") as f: return f.read()

def serve(files=RELEASE, game=True, port=0):
    """Publishes a release (game.exe and files) as 2.0; returns (endpoint, publish folder)."""
    release, publish = tempfile.mkdtemp(dir=tmp), tempfile.mkdtemp(dir=tmp)
    write(release, files)
    if game: shutil.copy(GAME, release)
    p = start([sys.executable, os.path.join(TOP, "stubs/update-server.py"), release, "2.0", publish, str(port)], stdout=subprocess.PIPE)
    return p.stdout.readline().decode().strip(), publish

def game_folder(endpoint, files={}):
    game = tempfile.mkdtemp(dir=tmp)
    shutil.copy(EXE, game); write(game, files)
    write(game, {"UpdateForm.exe.config": ('<configuration><appSettings><add key="Endpoint" value="%s"/>'
                                           '</appSettings></configuration>' % endpoint).encode()})
    return game

def updater(game, *args): return start(["mono", "UpdateForm.exe"] + list(args), cwd=game)

def run(game, *args):
    """Runs an unattended mode to its end; returns .renmetra-update/<result>.txt or None."""
    updater(game, *args).wait(60)
    name = os.path.join(game, ".renmetra-update", "check-result.txt" if "--check-only" in args else "install-result.txt")
    return read(name).decode() if os.path.exists(name) else None

def windows():
    ids = subprocess.run(["xdotool", "search", "--name", "."], capture_output=True, text=True).stdout.split()
    return {subprocess.run(["xdotool", "getwindowname", i], capture_output=True, text=True).stdout.rstrip("\n"): i for i in ids}

def wait(text, timeout=40):
    """Waits for a window (a button, the status label) whose name holds text; returns its id."""
    end = time.time() + timeout
    while time.time() < end:
        for name, i in windows().items():
            if text in name: return i
        time.sleep(0.3)
    raise AssertionError("no window shows %r, only %r" % (text, list(windows())))

def click(text): subprocess.run(["xdotool", "mousemove", "--window", wait(text), "5", "5", "click", "1"], check=True)

def installed(game, files):
    return all(os.path.exists(os.path.join(game, p)) and read(os.path.join(game, p)) == d for p, d in files.items())

def running_game():
    """A process named game, as the updater looks for one: a copy of sleep."""
    shutil.copy(shutil.which("sleep"), os.path.join(tmp, "game"))
    return start([os.path.join(tmp, "game"), "120"])

def test_start():
    endpoint, _ = serve()
    game = game_folder(endpoint); os.mkdir(os.path.join(game, "jxsj2Auto"))
    p = updater(game)
    wait("Có phiên bản 2.0 (3 file)")
    assert os.path.isdir(os.path.join(game, "jxsj2Auto", "config"))
    assert os.path.join(game, ".renmetra-update", "lock") in [os.path.realpath("/proc/%d/fd/%s" % (p.pid, fd)) for fd in os.listdir("/proc/%d/fd" % p.pid)]
    p.kill(); p.wait()
    game = game_folder(endpoint, {"jxsj2Auto": b""})
    p = updater(game)
    click("OK"); p.wait(20)  # the message box (its text is drawn, not a window)
    assert not os.path.exists(os.path.join(game, ".renmetra-update"))

def test_check_window():
    with socket.socket() as s: s.bind(("127.0.0.1", 0)); port = s.getsockname()[1]
    game = game_folder("http://127.0.0.1:%d/" % port)
    updater(game)
    wait("Không thể kiểm tra cập nhật.")
    serve(port=port)
    click("Thử lại")
    wait("Có phiên bản 2.0 (3 file)"); wait("Cập nhật ngay")

def test_install_window():
    endpoint, _ = serve()
    game = game_folder(endpoint, {"data/a.dat": b"old a"})
    updater(game)
    click("Cập nhật ngay")
    wait("Vào game")
    assert installed(game, RELEASE) and read(os.path.join(game, ".renmetra-update", "version.txt")) == b"2.0"
    assert read(os.path.join(game, ".renmetra-update", "backup", "data", "a.dat")) == b"old a"
    assert not os.path.exists(os.path.join(game, ".renmetra-update", "pending.json"))

def test_launch():
    endpoint, _ = serve()
    game = game_folder(endpoint, RELEASE); shutil.copy(GAME, game)
    p = updater(game, "--server", "a b", "C:\\Games\\")
    wait("Đã cập nhật phiên bản 2.0.")
    os.remove(os.path.join(game, "game.exe"))
    click("Vào game")
    wait("Không mở được game: ")
    click("Kiểm tra lại")
    wait("Có phiên bản 2.0 (1 file)")
    click("Cập nhật ngay")
    click("Vào game")
    p.wait(20)
    assert read(os.path.join(game, "game-started.txt")).splitlines() == [b"--server", b"a b", b"C:\\Games\\"]

def test_check_only():
    endpoint, _ = serve()
    game = game_folder(endpoint)
    assert run(game, "--check-only") == "OK 2.0 changed=3"
    assert not os.path.exists(os.path.join(game, "game.exe"))

def test_update_only():
    endpoint, publish = serve()
    sha = hashlib.sha256(RELEASE["data/b.dat"]).hexdigest()
    game = game_folder(endpoint, {".renmetra-update/%s.download" % sha: RELEASE["data/b.dat"]})
    os.remove(os.path.join(publish, "files", sha))  # a verified download is reused, not fetched again
    assert run(game, "--update-only") == "OK 2.0"
    assert installed(game, RELEASE) and read(os.path.join(game, ".renmetra-update", "version.txt")) == b"2.0"
    assert not os.path.exists(os.path.join(game, "game-started.txt"))

INTERRUPTED = {"data/a.dat": b"half new", "data/c.dat": b"added",
               ".renmetra-update/backup/data/a.dat": b"old a",
               ".renmetra-update/pending.json": b'{"data/a.dat":true,"data/c.dat":false}'}

def test_recovery():
    endpoint, _ = serve()
    game = game_folder(endpoint, INTERRUPTED)
    assert run(game, "--check-only") == "OK 2.0 changed=3"
    assert read(os.path.join(game, "data", "a.dat")) == b"old a"
    assert not os.path.exists(os.path.join(game, "data", "c.dat"))
    assert not os.path.exists(os.path.join(game, ".renmetra-update", "pending.json"))

def test_close():
    with socket.socket() as s:  # a server that takes the connection and never answers
        s.bind(("127.0.0.1", 0)); s.listen(1)
        p = updater(game_folder("http://127.0.0.1:%d/" % s.getsockname()[1]))
        wait("Đang kiểm tra phiên bản")
        click("Đóng"); time.sleep(2)
        assert p.poll() is None, "closed while checking"
    wait("Không thể kiểm tra cập nhật.")
    click("Đóng")
    assert p.wait(20) == 0

def resign(publish, edit):
    manifest = os.path.join(publish, "manifest.json")
    release = json.loads(read(manifest)); edit(release)
    write(publish, {"manifest.json": json.dumps(release).encode()})
    subprocess.run(["openssl", "dgst", "-sha256", "-sign", os.path.join(TOP, "stubs", "private-key.pem"),
                    "-out", os.path.join(publish, "manifest.sig"), manifest], check=True)

def test_paths_refused():
    def up(release): release["files"][0]["path"] = "../a.dat"
    for files, edit, error in [({"user/save.dat": b"x"}, None, "ERROR Không cập nhật dữ liệu cá nhân: user/save.dat"),
                               ({"data\\a.dat": b"x"}, None, "ERROR Đường dẫn cập nhật không hợp lệ."),
                               (RELEASE, up, "ERROR Đường dẫn cập nhật không hợp lệ.")]:
        endpoint, publish = serve(dict(RELEASE, **files))
        if edit: resign(publish, edit)
        assert run(game_folder(endpoint), "--check-only") == error, files

def test_signature_checked_before_parsing():
    endpoint, publish = serve()
    write(publish, {"manifest.json": b"not json"})
    assert run(game_folder(endpoint), "--check-only") == "ERROR Chữ ký bản cập nhật không hợp lệ."

def test_release_without_game_refused():
    endpoint, _ = serve(game=False)
    assert run(game_folder(endpoint), "--check-only") == "ERROR Bản cập nhật thiếu chương trình game."

def test_bad_download_leaves_game_folder():
    for wrong, error in [(b"new X", "File tải về không toàn vẹn: data/a.dat"), (b"longer a", "Kích thước file không hợp lệ.")]:
        endpoint, publish = serve()
        write(publish, {"files/" + hashlib.sha256(RELEASE["data/a.dat"]).hexdigest(): wrong})
        game = game_folder(endpoint, {"data/a.dat": b"old a"})
        p = updater(game, "--update-only")
        wait(error); p.kill(); p.wait()
        assert read(os.path.join(game, "data", "a.dat")) == b"old a" and not os.path.exists(os.path.join(game, "game.exe"))

def test_running_game_blocks():
    endpoint, _ = serve()
    running_game()
    game = game_folder(endpoint, INTERRUPTED)
    assert run(game, "--check-only") == "ERROR Hãy thoát game và AutoPK để khôi phục bản cập nhật chưa hoàn tất."
    assert read(os.path.join(game, "data", "a.dat")) == b"half new"
    game = game_folder(endpoint)
    p = updater(game, "--update-only")
    wait("Hãy thoát các cửa sổ game và AutoPK trước khi cập nhật"); p.kill(); p.wait()
    assert not os.path.exists(os.path.join(game, "data"))

if __name__ == "__main__":
    for project in ("src", "stubs/game"):
        subprocess.run(["dotnet", "build", "-nologo", "-v", "q", os.path.join(TOP, project)], check=True)
    passed = failed = 0
    for name, test in [(n, t) for n, t in list(globals().items()) if n.startswith("test_")]:
        tmp = tempfile.mkdtemp()
        try: test(); passed += 1; print("ok", name)
        except Exception: failed += 1; print("FAIL", name); traceback.print_exc()
        finally:
            for p in procs:
                if p.poll() is None: p.kill(); p.wait()
            procs.clear(); shutil.rmtree(tmp, ignore_errors=True)
    print("%d passed, %d failed" % (passed, failed))
    sys.exit(1 if failed else 0)
