#!/usr/bin/env python3
"""Replacement servers for DropBox, Microsoft OneDrive (Graph) and the Wing FTP Server web client.

The real services can't be had here, so this one small program serves, on 127.0.0.1 only, the endpoints
that DropBoxService, OneDriveService and WingWebService call, over the real files of ROOT (no canned
answers: listings, sizes, quota and file bytes all come from the folder). Every API keeps its original
path, so one setting can map https://api.dropboxapi.com, https://content.dropboxapi.com,
https://www.dropbox.com, https://graph.microsoft.com and https://login.microsoftonline.com to
http://127.0.0.1:PORT; the web client uses the site's own host and port.

Sign-in is a plain stand-in: the two OAuth authorize addresses redirect at once to redirect_uri with a
code (and the state), the token addresses issue tokens for any non-empty code or refresh token, and the
API endpoints take only those tokens (401 otherwise). The web client login takes only --user/--password.
GET /_stub/expire makes every token and web session stale (add ?uploads=1 to drop upload sessions too,
?refresh=R to refuse the refresh token R from then on), so that tests can drive the re-login paths.

    python3 webservers.py ROOT [--port N] [--user U] [--password P] [--email E] [--quota BYTES] [--life S]
"""
import argparse, http.cookies, json, os, re, secrets, shutil, signal, sys, tempfile, threading, time
import urllib.parse as up
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

BLOCK = 1 << 18
PAGE = 200                    # entries per page; more are reached through @odata.nextLink or DropBox's cursor
EXPIRED = "<script>top.location='login.html';</script>"
OK = "Operation successful!"


class S:
    """Server state: options from the command line, issued tokens, web sessions, upload sessions."""
    root = tmp = user = password = email = None
    quota = life = 0
    umask = os.umask(0o22)
    os.umask(umask)
    key = secrets.token_hex(8)    # part of the pre-authenticated Graph download addresses
    tokens, cookies, uploads, refused = {}, {}, {}, set()
    lock = threading.Lock()


class Fail(Exception):
    """An error reply: status, body (dict = JSON), content type, extra headers."""
    def __init__(self, status, body, ctype="application/json", headers=()):
        super().__init__(status)
        self.status, self.body, self.ctype, self.headers = status, body, ctype, headers


def local(p):
    """Maps an API path ('/a/b', 'a/b/', '') to (path on disk, 'a/b'); refuses '..'."""
    parts = [x for x in (p or "").replace("\\", "/").split("/") if x not in ("", ".")]
    if ".." in parts:
        raise Fail(400, "bad path: " + p, "text/plain")
    return os.path.join(S.root, *parts), "/".join(parts)


def du(full):
    if not os.path.isdir(full):
        return os.path.getsize(full)
    return sum(os.path.getsize(os.path.join(d, f)) for d, _, fs in os.walk(full) for f in fs)


def iso(t):
    return time.strftime("%Y-%m-%dT%H:%M:%SZ", time.gmtime(t))


def remove(full):
    shutil.rmtree(full) if os.path.isdir(full) else os.remove(full)


def place(tmp, full):
    os.makedirs(os.path.dirname(full), exist_ok=True)
    os.chmod(tmp, 0o666 & ~S.umask)       # as a file made in place would be, not mkstemp's 0600
    shutil.move(tmp, full)


def new_upload(kind, **more):
    sid = secrets.token_hex(12)
    fd, path = tempfile.mkstemp(dir=S.tmp)
    os.close(fd)
    with S.lock:
        S.uploads[sid] = dict(kind=kind, file=path, size=0, closed=False, exp=time.time() + 86400, **more)
    return sid, S.uploads[sid]


def drop_upload(sid):
    with S.lock:
        u = S.uploads.pop(sid, None)
    if u and os.path.exists(u["file"]):
        os.remove(u["file"])


def db_fail(summary, **extra):
    """DropBox 409: error_summary 'a/b/..' and the nested error {'.tag': a, a: {'.tag': b, ...}}."""
    tags = summary.split("/")
    err = dict({".tag": tags[-1]}, **extra)
    for t in reversed(tags[:-1]):
        err = {".tag": t, t: err}
    raise Fail(409, {"error_summary": summary + "/..", "error": err})


def od_fail(status, code, message):
    raise Fail(status, {"error": {"code": code, "message": message}})


def db_meta(full, rel):
    st = os.stat(full)
    d = {".tag": "folder" if os.path.isdir(full) else "file", "name": rel.rsplit("/", 1)[-1],
         "path_lower": "/" + rel.lower(), "path_display": "/" + rel, "id": "id:%x" % st.st_ino}
    if d[".tag"] == "file":
        d.update(client_modified=iso(st.st_mtime), server_modified=iso(st.st_mtime),
                 rev="%016x" % st.st_mtime_ns, size=st.st_size, is_downloadable=True)
    return d


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"     # keep-alive; answers "Expect: 100-continue" before the body

    def do_GET(self):
        self.left = int(self.headers.get("Content-Length") or 0)
        self.url = up.urlsplit(self.path)
        self.q = dict(up.parse_qsl(self.url.query, keep_blank_values=True))
        try:
            for meth, pat, fn in ROUTES:
                m = re.fullmatch(pat, self.url.path)
                if m and self.command in meth.split("|"):
                    return fn(self, *m.groups())
            raise Fail(404, "no such endpoint: %s %s" % (self.command, self.url.path), "text/plain")
        except Fail as f:
            self.send(f.status, f.body, f.ctype, f.headers)
        except ConnectionError:
            self.close_connection = True
        except Exception as e:              # a fault of this program: say so, keep serving
            self.log_error("%r", e)
            try:
                self.send(500, repr(e), "text/plain")
            except OSError:
                self.close_connection = True

    do_POST = do_PUT = do_DELETE = do_PATCH = do_GET

    # ~ request body: exactly Content-Length bytes ~
    def read(self, n=-1):
        n = self.left if n < 0 else min(n, self.left)
        data = self.rfile.read(n) if n else b""
        if len(data) < n:
            raise ConnectionResetError("short body")
        self.left -= n
        return data

    def readline(self):
        line = self.rfile.readline(min(self.left, 65536))
        self.left -= len(line)
        return line

    def copy_to(self, f, n):
        while n > 0:
            data = self.read(min(n, BLOCK))
            f.write(data)
            n -= len(data)

    def json_body(self):
        try:
            return json.loads(self.read() or b"null") or {}
        except ValueError as e:
            raise Fail(400, "bad JSON body: %s" % e, "text/plain")

    def api_arg(self):
        try:
            return json.loads(self.headers.get("Dropbox-API-Arg") or "")
        except ValueError:
            raise Fail(400, "Error in call to API function: missing or bad Dropbox-API-Arg", "text/plain")

    # ~ replies ~
    def send(self, status, body=b"", ctype="application/json", headers=()):
        if isinstance(body, (dict, list)):
            body = json.dumps(body)
        if isinstance(body, str):
            body = body.encode("utf-8")
        while self.left:                    # the client sends the whole body before it reads
            self.read(BLOCK)
        self.send_response(status)
        if status != 204:
            self.send_header("Content-Type", ctype)
            self.send_header("Content-Length", str(len(body)))
        for k, v in headers:
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(body)

    def send_file(self, full, headers=()):
        """The file, or from a 'Range: bytes=N-[M]' on (206); 'bytes=0-' gets the whole file (200)."""
        size, start, status, hs = os.path.getsize(full), 0, 200, list(headers)
        end = size - 1
        m = re.fullmatch(r"bytes=(\d+)-(\d*)", self.headers.get("Range", "").strip())
        if m and (int(m[1]) or m[2]):
            start, end = int(m[1]), min(int(m[2]), size - 1) if m[2] else size - 1
            if start >= size or end < start:
                raise Fail(416, "", "text/plain", [("Content-Range", "bytes */%d" % size)])
            status = 206
            hs.append(("Content-Range", "bytes %d-%d/%d" % (start, end, size)))
        self.send_response(status)
        self.send_header("Content-Length", str(end - start + 1))
        self.send_header("Accept-Ranges", "bytes")
        for k, v in hs:
            self.send_header(k, v)
        self.end_headers()
        with open(full, "rb") as f:
            f.seek(start)
            left = end - start + 1
            while left > 0:
                data = f.read(min(left, BLOCK))
                self.wfile.write(data)
                left -= len(data)

    def host(self):
        return "http://" + self.headers.get("Host", "127.0.0.1:%d" % self.server.server_port)

    # ~ OAuth stand-in (DropBox and Microsoft) ~
    def authorize(self):
        q = self.q
        if not q.get("redirect_uri"):
            raise Fail(400, "redirect_uri is missing", "text/plain")
        u = up.urlsplit(q["redirect_uri"])
        args = [("code", secrets.token_hex(16))] + ([("state", q["state"])] if "state" in q else [])
        query = up.urlencode(args) + ("&" + u.query if u.query else "")
        self.send(302, "", "text/plain", [("Location", up.urlunsplit(u._replace(path=u.path or "/", query=query)))])

    def token(self, api):
        form = dict(up.parse_qsl(self.read().decode("utf-8")))
        grant = form.get("grant_type")
        if grant not in ("authorization_code", "refresh_token"):
            raise Fail(400, {"error": "unsupported_grant_type", "error_description": "grant_type: %s" % grant})
        if not form.get("code" if grant == "authorization_code" else "refresh_token"):
            raise Fail(400, {"error": "invalid_grant", "error_description": "code or refresh_token is empty"})
        if grant == "refresh_token" and form["refresh_token"] in S.refused:
            raise Fail(400, {"error": "invalid_grant", "error_description": "refresh_token has expired"})
        reply = {"access_token": "%s.%s" % (api, secrets.token_urlsafe(24)), "token_type": "bearer",
                 "expires_in": S.life}
        if grant == "authorization_code":
            reply["refresh_token"] = "%s.r.%s" % (api, secrets.token_urlsafe(24))
        with S.lock:
            S.tokens[reply["access_token"]] = (api, time.time() + S.life)
        self.send(200, reply)

    def bearer(self, api):
        auth = self.headers.get("Authorization", "")
        with S.lock:
            known = S.tokens.get(auth[7:].strip()) if auth.startswith("Bearer ") else None
        known = known if known and known[0] == api else None
        if known and known[1] > time.time():
            return
        why = "expired_access_token" if known else "invalid_access_token"
        if api == "db":
            raise Fail(401, {"error_summary": why + "/..", "error": {".tag": why}})
        od_fail(401, "InvalidAuthenticationToken", "Access token has expired or is not valid.")

    def expire(self):
        with S.lock:
            S.tokens = {t: (a, 0) for t, (a, _) in S.tokens.items()}
            S.cookies.clear()
            sids = list(S.uploads) if self.q.get("uploads") else []
            S.refused.add(self.q.get("refresh"))
        for sid in sids:
            drop_upload(sid)
        self.send(200, "expired", "text/plain")

    # ~ DropBox: api.dropboxapi.com ~
    def db_list_folder(self, more=None):
        """list_folder, or with more list_folder/continue, whose cursor is 'SKIP/path'."""
        self.bearer("db")
        a = self.json_body()
        skip, p = (a.get("cursor") or "").split("/", 1) if more else (0, a.get("path"))
        if p is None or p == "/":
            raise Fail(400, 'Error in call to API function "files/list_folder": request body: path: '
                            'the root folder is given as "", not as %s' % json.dumps(p), "text/plain")
        full, rel = local(p)
        if not os.path.exists(full):
            db_fail("path/not_found")
        if not os.path.isdir(full):
            db_fail("path/not_folder")
        names, skip = sorted(os.listdir(full)), int(skip)
        entries = [db_meta(os.path.join(full, n), (rel + "/" + n).lstrip("/")) for n in names[skip:skip + PAGE]]
        self.send(200, {"entries": entries, "cursor": "%d/%s" % (skip + PAGE, rel), "has_more": skip + PAGE < len(names)})

    def db_create_folder(self):
        self.bearer("db")
        full, rel = local(self.json_body().get("path"))
        if os.path.exists(full):
            db_fail("path/conflict/" + ("folder" if os.path.isdir(full) else "file"))
        os.makedirs(full)
        self.send(200, {"metadata": db_meta(full, rel)})

    def db_delete(self):
        self.bearer("db")
        full, rel = local(self.json_body().get("path"))
        if not rel:
            db_fail("path_lookup/malformed_path")
        if not os.path.exists(full):
            db_fail("path_lookup/not_found")
        meta = db_meta(full, rel)
        remove(full)
        self.send(200, {"metadata": meta})

    def db_move(self):
        self.bearer("db")
        a = self.json_body()
        src, srel = local(a.get("from_path"))
        dst, drel = local(a.get("to_path"))
        if not srel or not os.path.exists(src):
            db_fail("from_lookup/not_found")
        if (drel + "/").startswith(srel + "/"):
            db_fail("duplicated_or_nested_paths")
        if os.path.exists(dst):
            db_fail("to/conflict/" + ("folder" if os.path.isdir(dst) else "file"))
        os.makedirs(os.path.dirname(dst), exist_ok=True)
        os.rename(src, dst)
        self.send(200, {"metadata": db_meta(dst, drel)})

    def db_account(self):
        self.bearer("db")
        self.send(200, {"account_id": "dbid:%s" % S.user, "email": S.email, "email_verified": True,
                        "name": {"display_name": S.user}, "account_type": {".tag": "basic"}})

    def db_usage(self):
        self.bearer("db")
        self.send(200, {"used": du(S.root), "allocation": {".tag": "individual", "allocated": S.quota}})

    # ~ DropBox: content.dropboxapi.com (arguments in the Dropbox-API-Arg header) ~
    def db_download(self):
        self.bearer("db")
        full, rel = local(self.api_arg().get("path"))
        if not rel or not os.path.exists(full):
            db_fail("path/not_found")
        if os.path.isdir(full):
            db_fail("path/not_file")
        self.send_file(full, [("Content-Type", "application/octet-stream"),
                              ("Dropbox-API-Result", json.dumps(db_meta(full, rel)))])

    def db_commit(self, commit, tmp):
        """Puts an uploaded file at commit['path'] by its mode (add, or overwrite/update)."""
        full, rel = local(commit.get("path"))
        mode = commit.get("mode") or "add"
        mode = mode.get(".tag") if isinstance(mode, dict) else mode
        if not rel or os.path.isdir(full):
            db_fail("path/conflict/folder")
        if os.path.exists(full) and mode == "add" and not commit.get("autorename"):
            db_fail("path/conflict/file")
        place(tmp, full)
        return db_meta(full, rel)

    def db_upload(self):
        self.bearer("db")
        arg = self.api_arg()
        local(arg.get("path"))
        fd, tmp = tempfile.mkstemp(dir=S.tmp)
        try:
            with os.fdopen(fd, "wb") as f:
                self.copy_to(f, self.left)
            self.send(200, self.db_commit(arg, tmp))
        finally:
            if os.path.exists(tmp):
                os.remove(tmp)

    def db_session(self, op):
        self.bearer("db")
        arg = self.api_arg()
        if op == "start":
            sid, u = new_upload("db")
        else:
            cursor = arg.get("cursor") or {}
            sid = cursor.get("session_id")
            u = S.uploads.get(sid)
            pre = "lookup_failed/" if op == "finish" else ""
            if not u or u["kind"] != "db":
                db_fail(pre + "not_found")
            if u["closed"] and op != "finish":
                db_fail("closed")
            if cursor.get("offset") != u["size"]:
                db_fail(pre + "incorrect_offset", correct_offset=u["size"])
        with open(u["file"], "ab") as f:
            n = self.left
            self.copy_to(f, n)
        u["size"] += n
        u["closed"] = u["closed"] or bool(arg.get("close"))
        if op == "start":
            return self.send(200, {"session_id": sid})
        if op == "append_v2":
            return self.send(200, "null")
        meta = self.db_commit(arg.get("commit") or {}, u["file"])
        drop_upload(sid)
        self.send(200, meta)

    # ~ OneDrive: graph.microsoft.com/v1.0/me/drive ~
    def od_item(self, full, rel):
        st = os.stat(full)
        d = {"id": "%X" % st.st_ino, "name": rel.rsplit("/", 1)[-1] or "root", "size": du(full),
             "createdDateTime": iso(st.st_mtime), "lastModifiedDateTime": iso(st.st_mtime)}
        if rel:
            d["parentReference"] = {"driveId": S.user, "driveType": "personal",
                                    "path": "/drive/root:" + ("/" + rel).rsplit("/", 1)[0]}
        else:
            d["root"] = {}
        if os.path.isdir(full):
            d["folder"] = {"childCount": len(os.listdir(full))}
        else:
            d["file"] = {"mimeType": "application/octet-stream"}
            d["@microsoft.graph.downloadUrl"] = "%s/_od/download/%s/%s" % (self.host(), S.key, up.quote(rel))
        return d

    def od_drive(self, rest):
        """rest follows '/drive/root': '', '/children', ':/a/b:/', ':/a/b:/children', ':/a/b:/content' ..."""
        self.bearer("od")
        op = rest.strip("/")
        if rest.startswith(":"):
            rest, op = rest[1:].rsplit(":/", 1) if ":/" in rest[1:] else (rest[1:].rstrip(":"), "")
        else:
            rest = ""
        full, rel = local(up.unquote(rest))
        exists = os.path.exists(full)
        fn = {("GET", ""): self.od_get, ("GET", "children"): self.od_children, ("POST", "children"): self.od_mkdir,
              ("DELETE", ""): self.od_delete, ("PATCH", ""): self.od_patch, ("PUT", "content"): self.od_put,
              ("POST", "createUploadSession"): self.od_session}.get((self.command, op))
        if not fn:
            od_fail(400, "invalidRequest", "%s %s is not served" % (self.command, op))
        if not exists and fn not in (self.od_put, self.od_session):
            od_fail(404, "itemNotFound", "The resource could not be found.")
        fn(full, rel)

    def od_get(self, full, rel):
        self.send(200, self.od_item(full, rel))

    def od_children(self, full, rel):
        if not os.path.isdir(full):
            od_fail(404, "itemNotFound", "The folder could not be found.")
        names = sorted(os.listdir(full))
        skip = int(self.q.get("$skiptoken") or 0)
        reply = {"value": [self.od_item(os.path.join(full, n), (rel + "/" + n).lstrip("/")) for n in names[skip:skip + PAGE]]}
        if skip + PAGE < len(names):
            reply["@odata.nextLink"] = "%s%s?$skiptoken=%d" % (self.host(), self.url.path, skip + PAGE)
        self.send(200, reply)

    def od_mkdir(self, full, rel):
        a = self.json_body()
        if "folder" not in a or not a.get("name"):
            od_fail(400, "invalidRequest", "only folders with a name are created here")
        sub, srel = local(rel + "/" + a["name"])
        behavior = a.get("@microsoft.graph.conflictBehavior", "fail")
        if os.path.exists(sub) and behavior == "fail":
            od_fail(409, "nameAlreadyExists", "An item with the same name already exists.")
        if os.path.isfile(sub):
            os.remove(sub)
        os.makedirs(sub, exist_ok=True)
        self.send(201, self.od_item(sub, srel))

    def od_delete(self, full, rel):
        if not rel:
            od_fail(403, "accessDenied", "The root cannot be deleted.")
        remove(full)
        self.send(204)

    def od_patch(self, full, rel):
        a = self.json_body()
        parent = ("/" + rel).rsplit("/", 1)[0]
        ref = (a.get("parentReference") or {}).get("path")
        if ref is not None:
            if not ref.startswith("/drive/root"):
                od_fail(400, "invalidRequest", "parentReference.path must start with /drive/root:")
            parent = ref[len("/drive/root"):].lstrip(":")
        pfull, prel = local(parent)
        dst, drel = local(prel + "/" + (a.get("name") or rel.rsplit("/", 1)[-1]))
        if not rel or ((drel + "/").startswith(rel + "/") and drel != rel):
            od_fail(400, "invalidRequest", "The item cannot be moved there.")
        if not os.path.isdir(pfull):
            od_fail(404, "itemNotFound", "The target folder could not be found.")
        if os.path.exists(dst) and drel != rel:
            od_fail(409, "nameAlreadyExists", "An item with the same name already exists.")
        os.rename(full, dst)
        self.send(200, self.od_item(dst, drel))

    def od_put(self, full, rel):
        if not rel or os.path.isdir(full):
            od_fail(409, "nameAlreadyExists", "A folder with this name exists.")
        existed = os.path.exists(full)
        fd, tmp = tempfile.mkstemp(dir=S.tmp)
        with os.fdopen(fd, "wb") as f:
            self.copy_to(f, self.left)
        place(tmp, full)
        self.send(200 if existed else 201, self.od_item(full, rel))

    def od_session(self, full, rel):
        a = self.json_body()
        a = a.get("item", a)            # {"item": {...}} as Graph documents it, or the bare item
        if not rel or os.path.isdir(full):
            od_fail(409, "nameAlreadyExists", "A folder with this name exists.")
        if os.path.exists(full) and a.get("@microsoft.graph.conflictBehavior") == "fail":
            od_fail(409, "nameAlreadyExists", "An item with the same name already exists.")
        sid, u = new_upload("od", target=(full, rel), total=None)
        self.send(200, {"uploadUrl": "%s/_od/upload/%s" % (self.host(), sid),
                        "expirationDateTime": iso(u["exp"]), "nextExpectedRanges": ["0-"]})

    def od_quota(self):
        self.bearer("od")
        used = du(S.root)
        self.send(200, {"@odata.context": "%s/v1.0/$metadata#users('%s')/drive/quota" % (self.host(), up.quote(S.email)),
                        "deleted": 0, "remaining": max(S.quota - used, 0), "state": "normal",
                        "total": S.quota, "used": used})

    # ~ OneDrive: the addresses the API hands out (no bearer needed) ~
    def od_download(self, key, path):
        if key != S.key:
            od_fail(401, "unauthenticated", "The download address is not valid.")
        full, rel = local(up.unquote(path))
        if not rel or not os.path.isfile(full):
            od_fail(404, "itemNotFound", "The resource could not be found.")
        self.send_file(full, [("Content-Type", "application/octet-stream")])

    def od_upload(self, sid):
        u = S.uploads.get(sid)
        if not u or u["kind"] != "od" or u["exp"] < time.time():
            drop_upload(sid)
            od_fail(400, "invalidRequest", "The upload session was not found or has expired.")
        status = lambda: {"expirationDateTime": iso(u["exp"]), "nextExpectedRanges": ["%d-" % u["size"]]}
        if self.command == "GET":
            return self.send(200, status())
        m = re.fullmatch(r"bytes (\d+)-(\d+)/(\d+)", self.headers.get("Content-Range", "").strip())
        if (not m or int(m[2]) - int(m[1]) + 1 != self.left or int(m[2]) >= int(m[3])
                or (u["total"] or int(m[3])) != int(m[3])):
            od_fail(400, "invalidRequest", "Content-Range is missing or does not match the body.")
        if int(m[1]) != u["size"]:
            od_fail(416, "invalidRange", "The fragment must start at byte %d." % u["size"])
        u["total"] = int(m[3])
        with open(u["file"], "ab") as f:
            n = self.left
            self.copy_to(f, n)
        u["size"] += n
        if u["size"] < u["total"]:
            return self.send(202, status())
        full, rel = u["target"]
        if os.path.isdir(full):
            od_fail(409, "nameAlreadyExists", "A folder with this name exists.")
        existed = os.path.exists(full)
        place(u["file"], full)
        drop_upload(sid)
        self.send(200 if existed else 201, self.od_item(full, rel))

    # ~ Wing FTP Server web client (cookie UID) ~
    def ww_session(self):
        c = http.cookies.SimpleCookie(self.headers.get("Cookie", ""))
        uid = c["UID"].value if "UID" in c else None
        with S.lock:
            if S.cookies.get(uid, 0) > time.time():
                S.cookies[uid] = time.time() + S.life
                return
        raise Fail(200, EXPIRED, "text/html")

    def ww_text(self, text):
        self.send(200, text, "text/html; charset=utf-8")

    def ww_login(self):
        if (self.q.get("username"), self.q.get("password")) != (S.user, S.password):
            return self.ww_text("<html><body>Login failed: username and password do not match.</body></html>")
        uid = secrets.token_hex(16)
        with S.lock:
            S.cookies[uid] = time.time() + S.life
        self.send(200, "<html><script>top.location='main.html';</script></html>", "text/html",
                  [("Set-Cookie", "UID=%s; path=/; HttpOnly" % uid)])

    def ww_logout(self):
        c = http.cookies.SimpleCookie(self.headers.get("Cookie", ""))
        with S.lock:
            S.cookies.pop(c["UID"].value if "UID" in c else None, None)
        self.ww_text(EXPIRED)

    def ww_dir(self, name):
        """The GET commands: chdir, mkdir, rmdir, rename, dir, checkdownload, checkupload."""
        self.ww_session()
        q = self.q
        here, hrel = local(q.get("nowpath"))
        if name == "chdir":
            return self.ww_text(OK if os.path.isdir(local(q.get("dir"))[0]) else "Directory does not exist!")
        if name == "checkupload":
            return self.ww_text("" if os.path.isdir(here) else "Directory does not exist!")
        if name == "rename":
            src, srel = local(q.get("oldname"))
            dst, drel = local(q.get("newname"))
            if not srel or not os.path.exists(src):
                return self.ww_text("File or directory does not exist!")
            if os.path.exists(dst) or not os.path.isdir(os.path.dirname(dst)) or (drel + "/").startswith(srel + "/"):
                return self.ww_text("Can not rename to %s!" % q.get("newname"))
            os.rename(src, dst)
            return self.ww_text(OK + "\n")
        if name == "dir":
            if not os.path.isdir(here):
                return self.ww_text("Directory does not exist!")
            rows = []
            for n in sorted(os.listdir(here)):
                st, isdir = os.stat(os.path.join(here, n)), os.path.isdir(os.path.join(here, n))
                rows.append("<rowdata><name>%s</name><date>%s</date><md5></md5><dir>%d</dir><size>%d</size></rowdata>"
                            % (up.quote(n, safe=""), time.strftime("%Y-%m-%d %H:%M:%S", time.localtime(st.st_mtime)),
                               isdir, 0 if isdir else st.st_size))
            return self.send(200, '<?xml version="1.0" encoding="UTF-8"?><alldata><dirdata>%s</dirdata></alldata>'
                             % "".join(rows), "text/xml; charset=utf-8")
        target, trel = local(hrel + "/" + (q.get("dir") or q.get("filename") or ""))
        if name == "checkdownload":
            return self.ww_text("" if trel and os.path.isfile(target) else "File does not exist!")
        if name == "mkdir":
            if not os.path.isdir(here) or not q.get("dir"):
                return self.ww_text("Directory does not exist!")
            if os.path.exists(target):
                return self.ww_text("Directory already exists!")
            os.mkdir(target)
            return self.ww_text(OK)
        isdir = q.get("isdir") == "1"
        if not trel or not (os.path.isdir(target) if isdir else os.path.isfile(target)):
            return self.ww_text("File or directory does not exist!")
        remove(target)
        self.ww_text(OK)

    def ww_main(self):
        self.ww_session()
        full, rel = local(self.q.get("nowpath", "") + "/" + self.q.get("filename", ""))
        if "download" not in self.q or not rel or not os.path.isfile(full):
            raise Fail(404, "<html><body>File not found.</body></html>", "text/html")
        self.send_file(full, [("Content-Type", "application/octet-stream"), ("Content-Disposition",
                       "attachment; filename*=UTF-8''" + up.quote(rel.rsplit("/", 1)[-1]))])

    def ww_upload(self):
        """multipart/form-data with one 'file' part; 'Range: bytes=N-' resumes: the part then holds the
        bytes from N on, and the file on disk is cut to N and continued."""
        self.ww_session()
        m = re.search(r'boundary="?([^";]+)', self.headers.get("Content-Type", ""))
        if not m or self.readline().rstrip(b"\r\n") != b"--" + m[1].encode():
            raise Fail(400, "Upload failed: not multipart/form-data.", "text/html")
        head = b""
        while True:
            line = self.readline()
            if line in (b"\r\n", b"\n", b""):
                break
            head += line
        fname = re.search(rb'filename="([^"]*)"', head)
        trailer = b"\r\n--" + m[1].encode() + b"--"
        here, hrel = local(self.q.get("nowpath"))
        full, rel = local(hrel + "/" + (fname[1].decode("utf-8") if fname else "").replace("\\", "/").rsplit("/", 1)[-1])
        r = re.fullmatch(r"bytes=(\d+)-", self.headers.get("Range", "").strip())
        offset = int(r[1]) if r else 0
        if not fname or not os.path.isdir(here) or rel == hrel or os.path.isdir(full):
            return self.ww_text("Upload failed: no file, or the folder does not exist.")
        if offset and (not os.path.isfile(full) or os.path.getsize(full) < offset):
            return self.ww_text("Upload failed: can not resume at %d." % offset)
        with open(full, "r+b" if offset else "wb") as f:
            f.truncate(offset)
            f.seek(offset)
            self.copy_to(f, self.left - len(trailer))
        if self.read().strip() != trailer.strip():
            return self.ww_text("Upload failed: the form data is not complete.")
        self.ww_text("<html><script>top.uploadEnd_ok();</script></html>")


ROUTES = [
    ("GET|POST", r"/_stub/expire", Handler.expire),
    ("GET", r"/oauth2/authorize", Handler.authorize),                       # www.dropbox.com
    ("POST", r"/oauth2/token", lambda h: h.token("db")),                    # api.dropboxapi.com
    ("GET", r"/common/oauth2/v2\.0/authorize", Handler.authorize),          # login.microsoftonline.com
    ("POST", r"/common/oauth2/v2\.0/token", lambda h: h.token("od")),
    ("POST", r"/2/files/list_folder(/continue)?", Handler.db_list_folder),  # api.dropboxapi.com
    ("POST", r"/2/files/create_folder_v2", Handler.db_create_folder),
    ("POST", r"/2/files/delete_v2", Handler.db_delete),
    ("POST", r"/2/files/move_v2", Handler.db_move),
    ("POST", r"/2/users/get_current_account", Handler.db_account),
    ("POST", r"/2/users/get_space_usage", Handler.db_usage),
    ("POST", r"/2/files/download", Handler.db_download),                    # content.dropboxapi.com
    ("POST", r"/2/files/upload", Handler.db_upload),
    ("POST", r"/2/files/upload_session/(start|append_v2|finish)", Handler.db_session),
    ("GET", r"/v1\.0/me/drive/quota", Handler.od_quota),                    # graph.microsoft.com
    ("GET|POST|PUT|PATCH|DELETE", r"/v1\.0/me/drive/root(.*)", Handler.od_drive),
    ("GET", r"/_od/download/(\w+)/(.+)", Handler.od_download),              # handed out by this server
    ("GET|PUT", r"/_od/upload/(\w+)", Handler.od_upload),
    ("GET", r"/loginok\.html", Handler.ww_login),                           # the web client's own site
    ("GET", r"/logout\.html", Handler.ww_logout),
    ("GET", r"/(chdir|mkdir|rmdir|rename|dir|checkdownload|checkupload)\.html", Handler.ww_dir),
    ("GET", r"/main\.html", Handler.ww_main),
    ("POST", r"/uploadok\.html", Handler.ww_upload),
]


def main():
    ap = argparse.ArgumentParser(description=__doc__.split("\n\n")[0])
    ap.add_argument("root", help="folder whose files are served")
    ap.add_argument("--port", type=int, default=0, help="port on 127.0.0.1 (0: any free one; printed)")
    ap.add_argument("--user", default="test", help="web client user, also the account name")
    ap.add_argument("--password", default="test", help="web client password")
    ap.add_argument("--email", default="test@example.com", help="account e-mail")
    ap.add_argument("--quota", type=int, default=10 << 30, help="account space in bytes")
    ap.add_argument("--life", type=int, default=3600, help="seconds a token or an idle web session lasts")
    o = ap.parse_args()
    S.root, S.user, S.password, S.email, S.quota, S.life = (os.path.realpath(o.root), o.user, o.password,
                                                             o.email, o.quota, o.life)
    if not os.path.isdir(S.root):
        sys.exit("no such folder: " + o.root)
    S.tmp = tempfile.mkdtemp(prefix="webservers-")
    server = ThreadingHTTPServer(("127.0.0.1", o.port), Handler)
    server.daemon_threads = True
    signal.signal(signal.SIGTERM, lambda *a: sys.exit(0))
    print("listening on http://127.0.0.1:%d serving %s" % (server.server_port, S.root), flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        shutil.rmtree(S.tmp, ignore_errors=True)


if __name__ == "__main__":
    main()
