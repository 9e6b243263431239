#!/usr/bin/env python3
"""Stand-in for Todoist's web API (https://todoist.com/API/), which can't be reached here.

Holds projects and tasks in memory and answers the GET calls that TodoIstEngine makes.
Run: python3 stubs/todoist_api.py --port 8765 --token demo  (listens on 127.0.0.1)
"""
import argparse
import itertools
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

PROJECTS = {p["id"]: p for p in [
    dict(name="Inbox", color="#dd4b39", indent=1, id=101),
    dict(name="Work", color="#4285f4", indent=1, id=102),
    dict(name="Reports", color="#0f9d58", indent=2, id=103),
    dict(name="Someday/maybe", color="#f4b400", indent=1, id=104),
]}
TASKS = {t["id"]: t for t in [
    dict(content="Buy milk", priority=1, project_id=101, id=201, done=False),
    dict(content="Call mum", priority=2, project_id=101, id=202, done=True),
    dict(content="Write report", priority=4, project_id=102, id=203, done=False),
    dict(content="Send invoice", priority=3, project_id=102, id=204, done=False),
    dict(content="Book travel", priority=1, project_id=102, id=205, done=True),
    dict(content="Check figures", priority=2, project_id=103, id=206, done=False),
    dict(content="File März", priority=3, project_id=103, id=207, done=True),
]}
NEW_IDS = itertools.count(max(TASKS) + 1)


def project(p, order):
    count = sum(1 for t in TASKS.values() if t["project_id"] == p["id"] and not t["done"])
    return dict(user_id=1, name=p["name"], color=p["color"], collapsed=0, item_order=order,
                cache_count=count, indent=p["indent"], id=p["id"])


def task(t):
    return {k: t[k] for k in ("content", "priority", "project_id", "id")}


def items(q, done):
    pid = PROJECTS[int(q["project_id"])]["id"]
    return [task(t) for t in TASKS.values() if t["project_id"] == pid and t["done"] == done]


def add_item(q):
    t = dict(content=q["content"], priority=int(q["priority"]),
             project_id=PROJECTS[int(q["project_id"])]["id"], id=next(NEW_IDS), done=False)
    TASKS[t["id"]] = t
    return task(t)


def update_item(q):
    t = TASKS[int(q["id"])]
    t.update(content=q["content"], priority=int(q.get("priority", t["priority"])))
    return task(t)


def set_done(q, done):
    for t in [TASKS[i] for i in json.loads(q["ids"])]:
        t["done"] = done
    return "ok"


def delete_item(q):
    del TASKS[int(q["id"])]
    return "ok"


CALLS = {
    "getProjects": lambda q: [project(p, n) for n, p in enumerate(PROJECTS.values(), 1)],
    "getUncompletedItems": lambda q: items(q, False),
    "getCompletedItems": lambda q: items(q, True),
    "addItem": add_item,
    "updateItem": update_item,
    "completeItems": lambda q: set_done(q, True),
    "uncompleteItems": lambda q: set_done(q, False),
    "deleteItems": delete_item,
}


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        if q.get("token") != self.server.token:
            return self.answer(401, "bad token")
        try:
            self.answer(200, CALLS[url.path.removeprefix("/API/")](q))
        except (KeyError, ValueError, TypeError) as err:
            self.answer(404, "not found: %s" % err)

    def answer(self, status, body):
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser()
    parser.add_argument("--port", type=int, default=8765)
    parser.add_argument("--token", default="demo")
    args = parser.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.token = args.token
    server.serve_forever()
