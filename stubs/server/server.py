#!/usr/bin/env python3
"""Stand-in for the internet hosts FastFAR names: cloud account and sync, data updates, licence, documents.

One local HTTP server that the program reaches through the standard proxy setting
(http_proxy=http://127.0.0.1:PORT); it answers by host and path:
  www.cloudhost.example/                                  reachability: 200
  www.cloudsync.example/script/cloudsync/default.aspx     action=checkuserinfo: the account as JSON
                                                          action=sync: merges the account's bookmarks
  www.testprep.example/orel12/app/getupdates.asp          checkupdates=1: YES/NO; initial=1: the update database
  www.publisher.example/script/confetti.asp               always refuses
  any other URL                                           the file of that path under --documents, else 404
Usage: server.py [--port N] [--account EMAIL:PASSWORD:FIRST:LAST ...] [--update-db FILE] [--documents DIR]
Prints "listening on 127.0.0.1:PORT" once it is ready.
"""
import argparse
import email.parser
import email.policy
import gzip
import json
import os
import sqlite3
import tempfile
import threading
from datetime import datetime
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlsplit

# The release date formats of the program's VERSION rows (Constants.AppDateReleaseDateFormat).
DATE_FORMATS = ("%m/%d/%Y %H:%M:%S", "%m/%d/%Y %I:%M:%S %p")


def parse_date(text):
    for date_format in DATE_FORMATS:
        try:
            return datetime.strptime(text.strip(), date_format)
        except ValueError:
            pass
    return None


def database_version(path):
    with sqlite3.connect(path) as db:
        return parse_date(db.execute("SELECT VERSION FROM VERSION").fetchone()[0])


def merge_bookmarks(uploaded, stored):
    """The uploaded user database with the stored copy's bookmarks added, matched by DESCRIPTION."""
    with tempfile.TemporaryDirectory() as folder:
        target, source = os.path.join(folder, "upload.db"), os.path.join(folder, "stored.db")
        with open(target, "wb") as f:
            f.write(uploaded)
        if stored is not None:
            with open(source, "wb") as f:
                f.write(stored)
            db = sqlite3.connect(target)
            with db:
                known = {row[0] for row in db.execute("SELECT DESCRIPTION FROM BOOKMARK")}
                for title, description, session in sqlite3.connect(source).execute("SELECT TITLE, DESCRIPTION, SESSIONID FROM BOOKMARK"):
                    if description not in known:
                        db.execute("INSERT INTO BOOKMARK (TITLE, DESCRIPTION, SESSIONID) VALUES (?, ?, ?)", (title, description, session))
            db.close()
        with open(target, "rb") as f:
            return f.read()


class Hosts(BaseHTTPRequestHandler):
    accounts = {}
    update_db = None
    documents = None
    lock = threading.Lock()

    def do_GET(self):
        self.route()

    def do_POST(self):
        self.route()

    def answer(self, status, body, content_type="text/plain; charset=utf-8"):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def route(self):
        url = urlsplit(self.path)
        host = url.hostname or self.headers.get("Host", "").split(":")[0]
        query = {name: values[0] for name, values in parse_qs(url.query).items()}
        if host == "www.cloudhost.example":
            self.answer(200, "OK")
        elif host == "www.cloudsync.example" and url.path == "/script/cloudsync/default.aspx":
            self.cloud(query)
        elif host == "www.testprep.example" and url.path == "/orel12/app/getupdates.asp":
            self.updates(query)
        elif host == "www.publisher.example" and url.path == "/script/confetti.asp":
            self.answer(403, "Refused")
        else:
            self.document(url.path)

    def account(self, query):
        try:
            user = bytes.fromhex(query.get("email", "")).decode("utf-8")
            password = bytes.fromhex(query.get("password", "")).decode("utf-8")
        except ValueError:
            return None
        account = self.accounts.get(user.lower())
        return account if account is not None and account["password"] == password else None

    def cloud(self, query):
        account = self.account(query)
        if account is None:
            self.answer(401, "The email address or password is not correct.")
        elif query.get("action") == "checkuserinfo":
            self.answer(200, json.dumps({"Id": account["id"], "Email": account["email"],
                                         "FirstName": account["first"], "LastName": account["last"]}), "application/json")
        elif query.get("action") == "sync":
            uploaded = self.uploaded_field("db")
            if uploaded is None:
                self.answer(400, "No database was sent.")
                return
            with self.lock:
                account["db"] = merge_bookmarks(gzip.decompress(uploaded), account["db"])
                self.answer(200, gzip.compress(account["db"]), "application/octet-stream")
        else:
            self.answer(400, "Unknown action.")

    def uploaded_field(self, name):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        message = email.parser.BytesParser(policy=email.policy.default).parsebytes(
            b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + body)
        for part in message.iter_parts() if message.is_multipart() else []:
            if part.get_param("name", header="content-disposition") == name:
                return part.get_payload(decode=True)
        return None

    def updates(self, query):
        offered = self.update_db if self.update_db and os.path.exists(self.update_db) else None
        if "checkupdates" in query:
            last = parse_date(query.get("lu", ""))
            newer = offered is not None and last is not None and database_version(offered) > last
            self.answer(200, "YES" if newer else "NO")
        elif "initial" in query and offered is not None:
            with open(offered, "rb") as f:
                self.answer(200, gzip.compress(f.read()), "application/octet-stream")
        else:
            self.answer(404, "No update is offered.")

    def document(self, path):
        file = os.path.join(self.documents, path.lstrip("/")) if self.documents else None
        if file and os.path.isfile(file):
            with open(file, "rb") as f:
                self.answer(200, f.read(), "application/pdf")
        else:
            self.answer(404, "Not found.")


def main():
    parser = argparse.ArgumentParser(description="Stand-in for the internet hosts FastFAR names.")
    parser.add_argument("--port", type=int, default=8080)
    parser.add_argument("--account", action="append", default=[], help="EMAIL:PASSWORD:FIRST:LAST")
    parser.add_argument("--update-db", help="the content database offered as the data update")
    parser.add_argument("--documents", help="the folder served for every other URL, by path")
    args = parser.parse_args()
    for number, account in enumerate(args.account, 1):
        user, password, first, last = account.split(":", 3)
        Hosts.accounts[user.lower()] = {"id": number, "email": user, "password": password, "first": first, "last": last, "db": None}
    Hosts.update_db, Hosts.documents = args.update_db, args.documents
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Hosts)
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
