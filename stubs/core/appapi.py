# Stand-in for the real Purrge core script appapi.py, written for this repository.
# It covers only the subcommands the tray app (src/TrayApp.cs) calls.
import math, os, shutil, sys, time
import coredata as cd


def engine_state():
    # engines.json merged over all-false defaults; a found program counts as installed
    saved = cd.load("engines.json", {})
    st = {}
    for e in cd.ENGINES:
        s = saved.get(e) if isinstance(saved.get(e), dict) else {}
        st[e] = {k: bool(s.get(k)) for k in ("installed", "loggedIn", "key")}
        if shutil.which(e):
            st[e]["installed"] = True
    return st


def mark(e, key):
    saved = cd.load("engines.json", {})
    saved.setdefault(e, {})[key] = True
    cd.save("engines.json", saved)


def bad_engine(e):
    return {"ok": False, "error": "不认识的引擎：%s" % (e or "（空）")}


def say(line):
    print(line, flush=True)


def cmd_status(args):
    c, free_total = cd.config(), cd.disk()
    e = c["engine"] if c["engine"] in cd.ENGINES else "claude"
    s = engine_state()[e]
    runs = sorted(p.parent.name for p in (cd.HOME / "runs").glob("*/review.json"))
    return {"engine": e, "engineName": cd.ENGINES[e], "ready": s["loggedIn"] or s["key"],
            "thresholdGB": c["thresholdGB"], "intervalMinutes": c["intervalMinutes"],
            "cooldownHours": c["cooldownHours"], "free": free_total[0], "total": free_total[1],
            "runs": len(runs), "lastRun": runs[-1] if runs else None,
            "whitelist": len(cd.load("whitelist.json", []))}


def cmd_engines(args):
    st = engine_state()
    return {"current": cd.config()["engine"],
            "engines": [{"id": e, "name": n, **st[e]} for e, n in cd.ENGINES.items()]}


def cmd_use(args):
    e = args[0] if args else ""
    if e not in cd.ENGINES:
        return bad_engine(e)
    say("正在切换到 %s…" % cd.ENGINES[e])
    c = cd.load("config.json", {})
    c["engine"] = e
    cd.save("config.json", c)
    say("已切换到 %s" % cd.ENGINES[e])
    return {"ok": True, "engine": e}


def num(v, lo, hi, whole=False):
    # Parsed number inside [lo, hi], or None
    try:
        x = float(v)
    except ValueError:
        return None
    if not math.isfinite(x) or not lo <= x <= hi or (whole and not x.is_integer()):
        return None
    return int(x) if x.is_integer() else x


CONFIG_RULES = {
    "thresholdGB": (lambda v: num(v, 1, 2000), "提醒阈值要是 1 到 2000 之间的数字（GB）"),
    "intervalMinutes": (lambda v: num(v, 5, 1440, True), "检查间隔要是 5 到 1440 之间的整数（分钟）"),
    "cooldownHours": (lambda v: num(v, 0, 168), "冷却时间要是 0 到 168 之间的数字（小时）"),
    "engine": (lambda v: v if v in cd.ENGINES else None, "不认识这个引擎"),
    "cliMonitor": (lambda v: {"true": True, "false": False}.get(v), "只能是 true 或 false"),
}


def cmd_config(args):
    if len(args) < 2 or args[0] not in CONFIG_RULES:
        return {"ok": False, "error": "不认识的设置项：%s" % (args[0] if args else "（空）")}
    parse, msg = CONFIG_RULES[args[0]]
    v = parse(args[1].strip())
    if v is None:
        return {"ok": False, "error": msg}
    c = cd.load("config.json", {})
    c[args[0]] = v
    cd.save("config.json", c)
    return {"ok": True, "config": {**cd.CONFIG_DEFAULTS, **c}}


def norm(p):
    return os.path.normpath(os.path.abspath(os.path.expanduser(p)))


def cmd_whitelist(args):
    wl = [p for p in cd.load("whitelist.json", []) if isinstance(p, str)]
    if args and args[0] in ("add", "remove"):
        keys = {os.path.normcase(norm(p)) for p in args[1:] if p.strip()}
        if args[0] == "add":
            have = {os.path.normcase(p) for p in wl}
            for p in args[1:]:
                if p.strip() and os.path.normcase(norm(p)) not in have:
                    wl.append(norm(p))
                    have.add(os.path.normcase(norm(p)))
        else:
            wl = [p for p in wl if os.path.normcase(norm(p)) not in keys]
        cd.save("whitelist.json", wl)
    elif args:
        return {"ok": False, "error": "用法：whitelist [add 路径… | remove 路径]"}
    return {"whitelist": wl}


def cmd_install(args):
    e = args[0] if args else ""
    if e not in cd.ENGINES:
        return bad_engine(e)
    site = " （来源：%s）" % args[1] if len(args) > 1 and args[1] else ""
    say("正在准备安装 %s%s…" % (cd.ENGINES[e], site))
    for line in ("正在下载…", "正在安装…"):
        time.sleep(0.3)
        say(line)
    mark(e, "installed")
    say("%s 已安装" % cd.ENGINES[e])
    return {"ok": True}


def cmd_login(args):
    e = args[0] if args else ""
    if e not in cd.ENGINES:
        return bad_engine(e)
    say("请在浏览器里完成登录…")
    time.sleep(3)  # the app may cancel (kill) us meanwhile
    mark(e, "loggedIn")
    say("%s 已登录" % cd.ENGINES[e])
    return {"ok": True}


def cmd_setkey(args):
    e = args[0] if args else cd.config()["engine"]
    if e not in cd.ENGINES:
        return bad_engine(e)
    key = sys.stdin.read().strip()
    if not key:
        return {"ok": False, "error": "密钥是空的"}
    keys = cd.load("keys.json", {})
    keys[e] = key
    cd.save("keys.json", keys)
    mark(e, "key")
    return {"ok": True}


def cmd_activity(args):
    return {"activity": cd.activity()[::-1][:50]}


def main(argv):
    fn = globals().get("cmd_" + argv[0]) if argv else None
    if not fn:
        return {"ok": False, "error": "不认识的命令：" + (argv[0] if argv else "（空）")}
    try:
        return fn(argv[1:])
    except Exception as e:  # keep the app's JSON contract on any failure
        return {"ok": False, "error": "出错了：%s" % e}


if __name__ == "__main__":
    cd.out(main(sys.argv[1:]))
