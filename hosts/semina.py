#!/usr/bin/env python3
"""Writes the seeded messages of anna@posta.test as .eml files beside the DKIM key and prints their paths (NUL after
each): plain text, HTML, one with an attachment, one DKIM-signed by posta.test (selector sel1, relaxed/relaxed,
rsa-sha256) and one signed by revocato.test, whose selector key is revoked."""
import base64, hashlib, os, re, subprocess, sys
from email.message import EmailMessage
from email.utils import formatdate, make_msgid

chiave = sys.argv[1]
cartella = os.path.dirname(chiave)


def messaggio(da, oggetto, testo, html=None, allegato=None):
    m = EmailMessage()
    m["From"], m["To"], m["Subject"] = da, "Anna <anna@posta.test>", oggetto
    m["Date"], m["Message-ID"] = formatdate(localtime=True), make_msgid(domain=da.split("@")[1].rstrip(">"))
    m.set_content(testo)
    if html:
        m.add_alternative(html, subtype="html")
    if allegato:
        m.add_attachment(allegato[1].encode(), maintype="text", subtype="plain", filename=allegato[0])
    return m


def firma(m, dominio):
    """DKIM-Signature relaxed/relaxed su From, To, Subject, Date e Message-ID."""
    corpo = m.as_bytes().split(b"\n\n", 1)[1].replace(b"\r\n", b"\n").split(b"\n")
    righe = [re.sub(rb"[ \t]+", b" ", r).rstrip(b" \t") for r in corpo]
    while righe and righe[-1] == b"":
        righe.pop()
    bh = base64.b64encode(hashlib.sha256(b"".join(r + b"\r\n" for r in righe)).digest()).decode()
    nomi = ["from", "to", "subject", "date", "message-id"]
    firma = f"v=1; a=rsa-sha256; c=relaxed/relaxed; d={dominio}; s=sel1; h={':'.join(nomi)}; bh={bh}; b="
    valore = lambda n: re.sub(r"[ \t]+", " ", str(m[n]).replace("\r", "").replace("\n", "")).strip()
    canon = "".join(n + ":" + valore(n) + "\r\n" for n in nomi)
    canon += "dkim-signature:" + firma
    b = subprocess.run(["openssl", "dgst", "-sha256", "-sign", chiave], input=canon.encode(), capture_output=True, check=True).stdout
    m["DKIM-Signature"] = firma + base64.b64encode(b).decode()
    return m


semi = [
    messaggio("Bruno <bruno@posta.test>", "Riunione di lunedi", "Ciao Anna,\nci vediamo lunedi alle dieci vicino al girasole.\nBruno\n"),
    messaggio("Carla <carla@posta.test>", "Notiziario di dicembre", "Notiziario di dicembre: il programma.",
              "<html><body><h1>Notiziario</h1><p>Il <b>programma</b> di dicembre.</p></body></html>"),
    messaggio("Bruno <bruno@posta.test>", "Documento allegato", "Ti mando la relazione.\n", allegato=("relazione.txt", "Relazione annuale: tutto bene.\n")),
    firma(messaggio("Notizie <notizie@posta.test>", "Notizie firmate", "Questo messaggio e' firmato con DKIM.\n"), "posta.test"),
    firma(messaggio("Avviso <avviso@revocato.test>", "Avviso importante", "Questo messaggio viene da un dominio con la chiave revocata.\n"), "revocato.test"),
]
for n, m in enumerate(semi):
    if "notizie@" in m["From"] or "avviso@" in m["From"]:
        m["Return-Path"] = "<" + re.search(r"<(.*)>", m["From"]).group(1) + ">"
    percorso = os.path.join(cartella, f"seme-{n}.eml")
    with open(percorso, "wb") as f:
        f.write(m.as_bytes().replace(b"\r\n", b"\n"))
    sys.stdout.write(percorso + "\0")
