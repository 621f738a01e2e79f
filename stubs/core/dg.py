# Stand-in for the Purrge core's command-line script dg.py (run / review / engine).
# Stdlib only. State lives in PURRGE_HOME; see the app's ReviewSession for the stdout protocol.
import html, json, os, shutil, sys, tempfile, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from pathlib import Path

ENGINES = {"claude": "Claude Code", "codex": "Codex", "workbuddy": "WorkBuddy"}
STEPS = ["列出大文件", "查找缓存和临时文件", "查看下载文件夹", "整理扫描结果"]
LARGE = 50 * 1024 * 1024
OLD_DAYS = 30

HOME = Path.home()
DATA = Path(os.environ.get("PURRGE_HOME") or HOME / ".purrge")


def say(text):
    # The app reads stdout line by line through a pipe, so flush every line.
    print(text, flush=True)


def load(name, default):
    # Read a JSON file under PURRGE_HOME; write the default when it is missing or broken.
    p = DATA / name
    try:
        return json.loads(p.read_text(encoding="utf-8"))
    except Exception:
        save(name, default)
        return default


def save(name, obj):
    p = DATA / name
    p.parent.mkdir(parents=True, exist_ok=True)
    tmp = p.with_name(p.name + ".tmp")
    tmp.write_text(json.dumps(obj, ensure_ascii=False, indent=2), encoding="utf-8")
    os.replace(tmp, p)


def activity(kind, **fields):
    DATA.mkdir(parents=True, exist_ok=True)
    entry = {"at": int(time.time()), "kind": kind, **fields}
    with open(DATA / "activity.jsonl", "a", encoding="utf-8") as f:
        f.write(json.dumps(entry, ensure_ascii=False) + "\n")


def config():
    cfg = {"thresholdGB": 10, "intervalMinutes": 30, "cooldownHours": 12, "engine": "claude", "cliMonitor": True}
    got = load("config.json", cfg)
    return {**cfg, **got} if isinstance(got, dict) else cfg


def engines():
    base = {k: {"installed": False, "loggedIn": False, "key": False} for k in ENGINES}
    got = load("engines.json", base)
    if isinstance(got, dict):
        for k, v in got.items():
            if isinstance(v, dict):
                base[k] = {**base.get(k, {}), **v}
    return base


def norm(p):
    return os.path.normcase(os.path.abspath(str(p)))


def under(path, root):
    # True when path equals root or lies inside it.
    path, root = norm(path), norm(root)
    return path == root or path.startswith(root.rstrip(os.sep) + os.sep)


def whitelist():
    got = load("whitelist.json", [])
    return [w for w in got if isinstance(w, str) and w] if isinstance(got, list) else []


def listed(path, wl):
    return any(under(path, w) for w in wl)


def size_of(p):
    # Bytes of a file, or of everything inside a folder; links are not followed.
    try:
        st = os.lstat(p)
    except OSError:
        return 0
    if not os.path.isdir(p) or os.path.islink(p):
        return st.st_size
    total = 0
    for root, dirs, files in os.walk(p, onerror=lambda e: None):
        for name in files:
            try:
                total += os.lstat(os.path.join(root, name)).st_size
            except OSError:
                pass
    return total


def protected(p):
    # Never offer the data folder, this script's folder, or anything holding them.
    return any(under(x, p) for x in (DATA, Path(__file__).resolve().parent))


# ---- scan steps ----

def step_large():
    items = []
    for sub in ("Downloads", "Desktop", "Documents", "Videos"):
        for root, dirs, files in os.walk(HOME / sub, onerror=lambda e: None):
            for name in files:
                p = os.path.join(root, name)
                try:
                    if not os.path.islink(p) and os.lstat(p).st_size >= LARGE:
                        items.append({"path": p, "size": os.lstat(p).st_size, "kind": "large"})
                except OSError:
                    pass
    return items


def step_cache():
    items, seen = [], set()
    uid = getattr(os, "getuid", lambda: None)()
    roots = [(HOME / ".cache", "cache"), (HOME / "AppData" / "Local" / "Temp", "temp"), (Path(tempfile.gettempdir()), "temp")]
    for root, kind in roots:
        if norm(root) in seen or not root.is_dir():
            continue
        seen.add(norm(root))
        try:
            children = list(root.iterdir())
        except OSError:
            continue
        for c in children:
            try:
                if uid is not None and os.lstat(c).st_uid != uid:
                    continue  # skip other users' temp entries
            except OSError:
                continue
            if protected(c):
                continue
            n = size_of(c)
            if n > 0:
                items.append({"path": str(c), "size": n, "kind": kind})
    return items


def step_downloads():
    items, root = [], HOME / "Downloads"
    try:
        children = list(root.iterdir()) if root.is_dir() else []
    except OSError:
        children = []
    for c in children:
        if protected(c):
            continue
        try:
            mtime = os.lstat(c).st_mtime
        except OSError:
            continue
        items.append({"path": str(c), "size": size_of(c), "kind": "download", "mtime": mtime})
    return items


def merge(large, cache, downloads, wl):
    # Same path: the downloads entry wins. Nested paths: the outer entry wins.
    by_path = {}
    for it in large + cache + downloads:
        by_path[norm(it["path"])] = it
    kept = []
    for key in sorted(by_path, key=len):
        it = by_path[key]
        if listed(it["path"], wl) or any(under(it["path"], k["path"]) for k in kept):
            continue
        kept.append(it)
    return sorted(kept, key=lambda x: -x["size"])


def judge(it):
    # Plain rule standing in for the AI sign-in service.
    kind = it["kind"]
    if kind == "cache":
        return "delete", "程序缓存，删掉后需要时会重新生成"
    if kind == "temp":
        return "delete", "临时文件，通常可以放心删除"
    if kind == "download":
        days = int((time.time() - it.get("mtime", time.time())) // 86400)
        if days >= OLD_DAYS:
            return "delete", f"下载于 {days} 天前，很久没有动过"
        return "keep", f"最近 {max(days, 0)} 天内下载的，先留着"
    return "keep", "大文件，可能还有用，请自己确认"


def new_run_id():
    base = time.strftime("%Y%m%d-%H%M%S")
    rid, n = base, 2
    while (DATA / "runs" / rid).exists():
        rid, n = f"{base}-{n}", n + 1
    return rid


def cmd_run():
    wl = whitelist()
    say(f"[1/4] {STEPS[0]}")
    large = step_large()
    say(f"[2/4] {STEPS[1]}")
    cache = step_cache()
    say(f"[3/4] {STEPS[2]}")
    downloads = step_downloads()
    say(f"[4/4] {STEPS[3]}")
    found = merge(large, cache, downloads, wl)

    engine = str(config().get("engine") or "claude")
    say(f"[judge] {ENGINES.get(engine, engine)} 正在判断 {len(found)} 项")
    items = []
    for it in found:
        verdict, reason = judge(it)
        items.append({"path": it["path"], "size": it["size"], "kind": it["kind"], "verdict": verdict, "reason": reason})
    say(f"items: {len(items)}")

    rid = new_run_id()
    review = {"id": rid, "created": int(time.time()), "trigger": os.environ.get("PURRGE_TRIGGER", ""),
              "engine": engine, "items": items, "cleaned": [], "freed": 0}
    save(f"runs/{rid}/review.json", review)
    activity("scan", run=rid, items=len(items))
    return serve(rid)


def cmd_review(args):
    rid = None
    if "--run" in args:
        i = args.index("--run")
        rid = args[i + 1] if i + 1 < len(args) else ""
        if not rid or not all(c.isdigit() or c == "-" for c in rid) or not (DATA / "runs" / rid / "review.json").is_file():
            say("没有找到上次的扫描结果")
            return 1
    else:
        runs = DATA / "runs"
        ids = sorted((d.name for d in runs.iterdir() if (d / "review.json").is_file()), reverse=True) if runs.is_dir() else []
        if not ids:
            say("没有找到上次的扫描结果")
            return 1
        rid = ids[0]
    try:
        review = json.loads((DATA / "runs" / rid / "review.json").read_text(encoding="utf-8"))
    except Exception:
        say("扫描结果读不出来，文件可能坏了")
        return 1
    say(f"items: {len(review.get('items', []))}")
    return serve(rid)


# ---- review page ----

def human(n):
    for unit in ("B", "KB", "MB", "GB"):
        if n < 1024 or unit == "GB":
            return f"{n:.0f} {unit}" if unit == "B" else f"{n:.1f} {unit}"
        n /= 1024


KINDS = {"cache": "缓存", "temp": "临时", "download": "下载", "large": "大文件"}

PAGE = """<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta http-equiv="X-UA-Compatible" content="IE=edge">
<title>Purrge 审查</title>
<style>body{font-family:"Microsoft YaHei UI",sans-serif;margin:20px;color:#222}
table{border-collapse:collapse;width:100%}td,th{padding:4px 8px;border-bottom:1px solid #ddd;text-align:left}
.done td{color:#999;text-decoration:line-through}#msg{margin:10px 0;color:#06c}button{padding:6px 14px;margin-right:8px}</style>
</head><body>
<h2>扫描结果 · __ID__</h2>
<p>共 __COUNT__ 项，建议删除的已经勾上。只有你勾选并点「清理」的才会删除。</p>
<table><tr><th></th><th>路径</th><th>大小</th><th>类别</th><th>建议</th><th>理由</th></tr>
__ROWS__
</table>
<div id="msg"></div>
<button id="clean" onclick="clean()">清理勾选的项目</button><button onclick="done()">完成</button>
<script>
function post(url, body, cb) {
  var x = new XMLHttpRequest();
  x.open("POST", url, true);
  x.setRequestHeader("Content-Type", "application/json");
  x.onreadystatechange = function () { if (x.readyState == 4) cb(x.status, x.responseText); };
  x.send(body);
}
function msg(t) { document.getElementById("msg").innerHTML = t; }
function clean() {
  var boxes = document.getElementsByTagName("input"), paths = [], i;
  for (i = 0; i < boxes.length; i++) if (boxes[i].checked && !boxes[i].disabled) paths.push(boxes[i].getAttribute("data-path"));
  if (!paths.length) { msg("还没有勾选任何项目"); return; }
  msg("正在清理……");
  post("__BASE__/clean", JSON.stringify({paths: paths}), function (s, t) {
    if (s != 200) { msg("清理失败（" + s + "）"); return; }
    var r = JSON.parse(t), set = {}, j;
    for (j = 0; j < r.cleaned.length; j++) set[r.cleaned[j]] = 1;
    for (j = 0; j < boxes.length; j++) if (set[boxes[j].getAttribute("data-path")]) {
      boxes[j].checked = false; boxes[j].disabled = true; boxes[j].parentNode.parentNode.className = "done";
    }
    msg("已清理 " + r.cleaned.length + " 项，释放 " + (r.freed / 1048576).toFixed(1) + " MB");
  });
}
function done() {
  post("__BASE__/done", "{}", function () { msg("已完成，可以关闭这个页面了"); });
}
</script></body></html>"""


def page(review):
    cleaned = set(review.get("cleaned", []))
    rows = []
    for it in review.get("items", []):
        p = html.escape(it["path"], quote=True)
        gone = it["path"] in cleaned
        box = f'<input type="checkbox" data-path="{p}"' + (" disabled" if gone else " checked" if it.get("verdict") == "delete" else "") + ">"
        cls = ' class="done"' if gone else ""
        rows.append(f'<tr{cls}><td>{box}</td><td>{p}</td><td>{human(it.get("size", 0))}</td>'
                    f'<td>{KINDS.get(it.get("kind"), it.get("kind", ""))}</td><td>{"删除" if it.get("verdict") == "delete" else "保留"}</td>'
                    f'<td>{html.escape(it.get("reason", ""))}</td></tr>')
    rid = review["id"]
    return (PAGE.replace("__ID__", html.escape(rid)).replace("__COUNT__", str(len(rows)))
            .replace("__BASE__", f"/review/{rid}").replace("__ROWS__", "\n".join(rows)))


def remove(p):
    if os.path.isdir(p) and not os.path.islink(p):
        shutil.rmtree(p)
    else:
        os.remove(p)


def serve(rid):
    lock = threading.Lock()
    rel = f"runs/{rid}/review.json"

    class Handler(BaseHTTPRequestHandler):
        protocol_version = "HTTP/1.1"

        def log_message(self, *a):
            pass  # stdout belongs to the app's protocol; keep quiet

        def reply(self, code, body, ctype="application/json; charset=utf-8"):
            data = body.encode("utf-8")
            self.send_response(code)
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(data)))
            self.send_header("Cache-Control", "no-store")
            self.end_headers()
            self.wfile.write(data)

        def send_json(self, obj, code=200):
            self.reply(code, json.dumps(obj, ensure_ascii=False))

        def do_GET(self):
            path = self.path.split("?")[0]
            if path == f"/review/{rid}":
                self.reply(200, page(load(rel, {"id": rid})), "text/html; charset=utf-8")
            elif path == f"/review/{rid}.json":
                self.send_json(load(rel, {"id": rid}))
            else:
                self.send_json({"ok": False, "error": "找不到这个页面"}, 404)

        def do_POST(self):
            path = self.path.split("?")[0]
            n = int(self.headers.get("Content-Length") or 0)
            raw = self.rfile.read(n) if n > 0 else b""
            if path == f"/review/{rid}/clean":
                try:
                    want = json.loads(raw.decode("utf-8") or "{}").get("paths", [])
                    assert isinstance(want, list)
                except Exception:
                    return self.send_json({"ok": False, "error": "请求格式不对"}, 400)
                self.send_json(clean(want))
            elif path == f"/review/{rid}/done":
                self.send_json({"ok": True})
                threading.Timer(0.3, server.shutdown).start()
            else:
                self.send_json({"ok": False, "error": "找不到这个操作"}, 404)

    def clean(want):
        # Delete only paths that are items of this run, not whitelisted, not cleaned yet.
        with lock:
            review, wl = load(rel, {"id": rid}), whitelist()
            sizes = {it["path"]: it.get("size", 0) for it in review.get("items", [])}
            done_before = set(review.get("cleaned", []))
            cleaned, failed, freed = [], [], 0
            for p in dict.fromkeys(x for x in want if isinstance(x, str)):
                if p not in sizes or p in done_before or listed(p, wl):
                    continue
                try:
                    if os.path.lexists(p):
                        remove(p)
                    cleaned.append(p)
                    freed += sizes[p]
                except OSError:
                    failed.append(p)
            review["cleaned"] = review.get("cleaned", []) + cleaned
            review["freed"] = review.get("freed", 0) + freed
            save(rel, review)
            if cleaned:
                activity("clean", run=rid, cleaned=len(cleaned), freed=freed)
            return {"ok": True, "cleaned": cleaned, "freed": freed, "failed": failed}

    server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    server.daemon_threads = True
    say(f"review: http://127.0.0.1:{server.server_address[1]}/review/{rid}")
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    server.server_close()
    return 0


# ---- engine setup (terminal) ----

def cmd_engine(args):
    e = args[0] if args else ""
    if e not in ENGINES:
        say(f"不认识的引擎：{e or '（空）'}，可选的有 " + "、".join(ENGINES))
        return 1
    state = engines()
    st = state[e]
    yn = lambda b: "是" if b else "否"
    say(f"正在设置 {ENGINES[e]}")
    say(f"当前状态：已安装 {yn(st.get('installed'))} · 已登录 {yn(st.get('loggedIn'))} · 有密钥 {yn(st.get('key'))}")
    say("这是替身版本，没有接入登录服务，无法在这里登录。")
    st["installed"] = True
    save("engines.json", state)
    say(f"已把 {ENGINES[e]} 标记为已安装。")
    return 0


def main(argv):
    try:
        sys.stdout.reconfigure(encoding="utf-8")
    except Exception:
        pass
    cmd, rest = (argv[0], argv[1:]) if argv else ("", [])
    try:
        if cmd == "run":
            return cmd_run()
        if cmd == "review":
            return cmd_review(rest)
        if cmd == "engine":
            return cmd_engine(rest)
        say("用法：dg.py run --no-open | review --no-open [--run ID] | engine 引擎")
        return 1
    except Exception as err:
        say(f"出错了：{err}")
        return 1


if __name__ == "__main__":
    sys.exit(main(sys.argv[1:]))
