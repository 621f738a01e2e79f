# Stand-in for the real Purrge core's shared data module, written for this repository.
# It covers only what appcore.py and appapi.py need (stdlib only).
import json, os, shutil, sys, time
from pathlib import Path

# The app sets PYTHONIOENCODING; this keeps shells safe too
try:
    sys.stdout.reconfigure(encoding="utf-8")
except (AttributeError, ValueError):
    pass

HOME = Path(os.environ.get("PURRGE_HOME") or Path.home() / ".purrge")
HOME.mkdir(parents=True, exist_ok=True)

CONFIG_DEFAULTS = {"thresholdGB": 10, "intervalMinutes": 30, "cooldownHours": 12,
                   "engine": "claude", "cliMonitor": True}
ENGINES = {"claude": "Claude Code", "codex": "Codex", "workbuddy": "WorkBuddy"}
GB = 1024 ** 3


def load(name, default):
    # Missing or broken file -> default
    try:
        with open(HOME / name, encoding="utf-8") as f:
            v = json.load(f)
        return v if isinstance(v, type(default)) else default
    except (OSError, ValueError):
        return default


def save(name, obj):
    # Write to a temp file, then replace
    p = HOME / name
    p.parent.mkdir(parents=True, exist_ok=True)
    tmp = p.with_name(p.name + ".tmp")
    with open(tmp, "w", encoding="utf-8") as f:
        json.dump(obj, f, ensure_ascii=False, indent=1)
    os.replace(tmp, p)


def config():
    return {**CONFIG_DEFAULTS, **load("config.json", {})}


def log(kind, **fields):
    # Append one activity entry
    with open(HOME / "activity.jsonl", "a", encoding="utf-8") as f:
        f.write(json.dumps({"at": int(time.time()), "kind": kind, **fields}, ensure_ascii=False) + "\n")


def activity():
    # All entries, oldest first; bad lines are skipped
    items = []
    try:
        with open(HOME / "activity.jsonl", encoding="utf-8") as f:
            for line in f:
                try:
                    v = json.loads(line)
                    if isinstance(v, dict):
                        items.append(v)
                except ValueError:
                    pass
    except OSError:
        pass
    return items


def disk():
    # (free, total) bytes of the home drive
    try:
        u = shutil.disk_usage(Path.home())
        return u.free, u.total
    except OSError:
        return 0, 0


def out(obj):
    sys.stdout.write(json.dumps(obj, ensure_ascii=False) + "\n")
    sys.stdout.flush()
