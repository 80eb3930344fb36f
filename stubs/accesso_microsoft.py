#!/usr/bin/env python3
"""Stand-in for the Microsoft sign-in (login.microsoftonline.com), which cannot be reached here.

Not a sign-in service: just enough for the program's own OAuth2 code to run against this machine.
  GET  /common/oauth2/v2.0/authorize  redirects to redirect_uri with a new code and the given state; the user is
                                      the login_hint that the browser shim passes (the person signing in).
  POST /common/oauth2/v2.0/token      authorization_code (checks the PKCE verifier) and refresh_token grants; issues
                                      tokens and remembers them.
  POST /introspect                    answers dovecot's oauth2 passdb: active and the user's e-mail for a token it
                                      issued, inactive for any other.
Usage: accesso_microsoft.py PORT
"""
import base64, hashlib, json, secrets, sys, threading, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlparse

codici, accessi, rinnovi = {}, {}, {}
lucchetto = threading.Lock()


class Gestore(BaseHTTPRequestHandler):
    def rispondi(self, stato, corpo, tipo="application/json"):
        dati = corpo.encode()
        self.send_response(stato)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(dati)))
        self.end_headers()
        self.wfile.write(dati)

    def do_GET(self):
        url = urlparse(self.path)
        q = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path.endswith("/oauth2/v2.0/authorize"):
            utente = q.get("login_hint", "")
            if not utente or "redirect_uri" not in q:
                return self.rispondi(400, "<html><body>Accedi con il tuo account.</body></html>", "text/html")
            codice = secrets.token_urlsafe(24)
            with lucchetto:
                codici[codice] = (utente, q.get("code_challenge", ""), q["redirect_uri"])
            self.send_response(302)
            self.send_header("Location", q["redirect_uri"] + "?" + urlencode({"code": codice, "state": q.get("state", "")}))
            self.end_headers()
            return
        if url.path == "/introspect":
            return self.introspezione(q.get("token", ""))
        self.rispondi(404, "{}")

    def do_POST(self):
        corpo = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        q = {k: v[0] for k, v in parse_qs(corpo).items()}
        if self.path.endswith("/oauth2/v2.0/token"):
            return self.token(q)
        if self.path.startswith("/introspect"):
            token = q.get("token", "") or self.headers.get("Authorization", "").replace("Bearer ", "")
            return self.introspezione(token)
        self.rispondi(404, "{}")

    def token(self, q):
        with lucchetto:
            if q.get("grant_type") == "authorization_code":
                voce = codici.pop(q.get("code", ""), None)
                verifica = base64.urlsafe_b64encode(hashlib.sha256(q.get("code_verifier", "").encode()).digest()).decode().rstrip("=")
                if voce is None or voce[1] != verifica or voce[2] != q.get("redirect_uri"):
                    return self.rispondi(400, json.dumps({"error": "invalid_grant", "error_description": "codice non valido"}))
                utente = voce[0]
            elif q.get("grant_type") == "refresh_token":
                utente = rinnovi.pop(q.get("refresh_token", ""), None)
                if utente is None:
                    return self.rispondi(400, json.dumps({"error": "invalid_grant", "error_description": "refresh token non valido"}))
            else:
                return self.rispondi(400, json.dumps({"error": "unsupported_grant_type"}))
            accesso, rinnovo = secrets.token_urlsafe(32), secrets.token_urlsafe(32)
            accessi[accesso] = (utente, time.time() + 3600)
            rinnovi[rinnovo] = utente
        self.rispondi(200, json.dumps({"token_type": "Bearer", "access_token": accesso, "refresh_token": rinnovo, "expires_in": 3600}))

    def introspezione(self, token):
        with lucchetto:
            voce = accessi.get(token)
        if voce is None or voce[1] < time.time():
            return self.rispondi(200, json.dumps({"active": False}))
        self.rispondi(200, json.dumps({"active": True, "email": voce[0]}))

    def log_message(self, formato, *argomenti):
        sys.stderr.write("[accesso-microsoft] " + (formato % argomenti) + "\n")


ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Gestore).serve_forever()
