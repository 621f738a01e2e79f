# Stand-in for the real Purrge core script appcore.py, written for this repository.
# It covers only the subcommands the tray app (src/TrayApp.cs) calls.
import json, os, re, shutil, sys, time
import coredata as cd

PREF_DEFAULTS = {"ball": True, "guardPaused": False}


def prefs():
    return {**PREF_DEFAULTS, **cd.load("prefs.json", {})}


def flag(args, name):
    return name in args


def opt(args, name, default=""):
    # Value after --name, or default
    return args[args.index(name) + 1] if name in args[:-1] else default


def cmd_boot(args):
    return {"prefs": prefs()}


def cmd_pref(args):
    if len(args) < 2 or not args[0]:
        return {"ok": False, "error": "用法：pref 名称 值"}
    k, v = args[0], args[1]
    # true/false/numbers become JSON values, anything else stays a string
    if v in ("true", "false") or re.fullmatch(r"-?\d+(\.\d+)?", v):
        v = json.loads(v)
    p = cd.load("prefs.json", {})
    p[k] = v
    cd.save("prefs.json", p)
    return {"ok": True, "prefs": {**PREF_DEFAULTS, **p}}


def cmd_guard(args):
    c, g = cd.config(), cd.load("guard.json", {})
    free, total = cd.disk()
    try:
        nxt = float(opt(args, "--next", "0"))
        nxt = int(nxt) if nxt.is_integer() else nxt
    except ValueError:
        nxt = 0
    return {"paused": bool(prefs().get("guardPaused")), "next": nxt,
            "login": opt(args, "--login", "0") == "1",
            "thresholdGB": c["thresholdGB"], "intervalMinutes": c["intervalMinutes"],
            "cooldownHours": c["cooldownHours"], "free": free, "total": total,
            "lastPrompt": g.get("lastPrompt"), "lastAnswer": g.get("lastAnswer"),
            "cliMonitor": bool(c.get("cliMonitor"))}


def cmd_check(args):
    force = flag(args, "--force")
    c, g = cd.config(), cd.load("guard.json", {})
    free, total = cd.disk()
    now = time.time()
    last = max(g.get("lastPrompt") or 0, g.get("lastAnswer") or 0)
    if not force and prefs().get("guardPaused"):
        result = "paused"
    elif not force and free >= float(c["thresholdGB"]) * cd.GB:
        result = "ok"
    elif not force and now - last < float(c["cooldownHours"]) * 3600:
        result = "cooldown"
    else:
        result = "prompt"
    cd.log("check", result=result, free=free)
    r = {"result": result, "free": free, "total": total}
    if result == "prompt":
        r["why"] = "forced" if force else "low"
        g["lastPrompt"] = int(now)
        cd.save("guard.json", g)
    return r


def cmd_answer(args):
    if not args or args[0] not in ("scan", "later"):
        return {"ok": False, "error": "用法：answer scan|later"}
    g = cd.load("guard.json", {})
    g["lastAnswer"] = int(time.time())
    cd.save("guard.json", g)
    cd.log("answer", answer=args[0], forced=flag(args, "--force"), why=opt(args, "--why"))
    return {"ok": True}


def ver(s):
    # "1.2.0" -> (1, 2, 0); non-digits are dropped
    return tuple(int(re.match(r"\d*", p).group() or 0) for p in str(s).split("."))


def newer(a, b):
    a, b = ver(a), ver(b)
    n = max(len(a), len(b))
    return a + (0,) * (n - len(a)) > b + (0,) * (n - len(b))


def read_feed():
    # The local feed file, or None when missing/unset/bad
    path = os.environ.get("PURRGE_APP_NOTICES")
    if not path:
        return None
    try:
        with open(path, encoding="utf-8") as f:
            feed = json.load(f)
    except (OSError, ValueError):
        return None
    if not isinstance(feed, dict) or not isinstance(feed.get("notices", []), list):
        return None
    got = {"notices": [n for n in feed.get("notices", []) if isinstance(n, dict) and "id" in n]}
    if isinstance(feed.get("update"), dict) and feed["update"].get("version"):
        got["update"] = {"version": str(feed["update"]["version"])}
    return got


def payload(st, notify):
    gone = set(map(str, st.get("dismissed", [])))
    r = {"notices": [n for n in st.get("notices", []) if str(n.get("id")) not in gone], "notify": notify}
    up = st.get("update")
    if isinstance(up, dict) and newer(up.get("version", "0"), os.environ.get("PURRGE_APP_VERSION") or "0"):
        r["update"] = {"version": up["version"]}
    return r


def cmd_notices(args):
    st = cd.load("notices.json", {})
    changed = False
    if flag(args, "--fetch") and not (flag(args, "--soon") and time.time() - st.get("fetchedAt", 0) < 300):
        feed = read_feed()
        if feed is not None:
            old = {k: st[k] for k in ("notices", "update") if k in st}
            changed = feed != old
            st.pop("update", None)
            st.update(feed)
            st["fetchedAt"] = int(time.time())
    seen = set(map(str, st.get("notified", []) + st.get("dismissed", [])))
    notify = [n for n in st.get("notices", []) if str(n.get("id")) not in seen]
    if notify:
        st["notified"] = st.get("notified", []) + [str(n["id"]) for n in notify]
    if changed or notify:
        cd.save("notices.json", st)
    r = payload(st, notify)
    r["changed"] = changed
    return r


def cmd_dismiss(args):
    if not args or not args[0]:
        return {"ok": False, "error": "缺少公告编号"}
    st = cd.load("notices.json", {})
    d = st.setdefault("dismissed", [])
    if args[0] not in d:
        d.append(args[0])
        cd.save("notices.json", st)
    r = payload(st, [])
    r["changed"] = False
    return r


def cmd_takeover(args):
    g = cd.load("guard.json", {})
    if shutil.which("purrge") and cd.config().get("cliMonitor") and not g.get("takeoverAsked"):
        g["takeoverAsked"] = True
        cd.save("guard.json", g)
        return {"ask": True}
    return {"ask": False}


def cmd_climonitor(args):
    if not args or args[0] not in ("on", "off"):
        return {"ok": False, "error": "用法：climonitor on|off"}
    c = cd.load("config.json", {})
    c["cliMonitor"] = args[0] == "on"
    cd.save("config.json", c)
    return {"ok": True, "cliMonitor": c["cliMonitor"]}


def cmd_monitor(args):
    checks = [a for a in cd.activity() if a.get("kind") == "check"]
    return {"cliInstalled": bool(shutil.which("purrge")), "cliMonitor": bool(cd.config().get("cliMonitor")),
            "paused": bool(prefs().get("guardPaused")), "lastCheck": checks[-1] if checks else None}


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
