#!/usr/bin/env python3
"""Stand-in for the cloud panel's server (the `sunucu` in ayarlar.json): python3 bulut.py PORT [STATE_FILE]

Bound to 127.0.0.1. The device side is what Bulut.cs calls; the panel side is what the web panel's
E-imza page does, kept minimal. State (codes, devices, requests) lives in STATE_FILE when given.

Device side:
  POST /api/imza/eslesme {kod, ad, sertifikaSeri, sertifikaKonu} -> {cihazId, anahtar}
  GET  /api/imza/bekleyen  (X-Imza-Cihaz)  -> {istekler: [{id, ad, veri_b64}]}
  POST /api/imza/sonuc     (X-Imza-Cihaz) {id, imza, imzaci, seriNo} or {id, hata}
Panel side:
  POST /panel/kod                          -> {kod}           a pairing code
  GET  /panel/cihazlar                     -> {cihazlar: [{cihazId, ad, sertifikaSeri, sertifikaKonu}]}
  POST /panel/belge {cihazId, ad, veri_b64} -> {id}           queue a document for a device
  GET  /panel/sonuc/ID                     -> {id, ad, durum, imza, imzaci, seriNo | hata}
"""
import json
import os
import secrets
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

KILIT = threading.Lock()
DURUM = {"kodlar": {}, "cihazlar": {}, "istekler": {}}
DOSYA = sys.argv[2] if len(sys.argv) > 2 else None
KOD_HARFLERI = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"


def kaydet():
    if DOSYA:
        with open(DOSYA + ".yeni", "w") as f:
            json.dump(DURUM, f)
        os.replace(DOSYA + ".yeni", DOSYA)


class Hata(Exception):
    def __init__(self, kod, metin):
        super().__init__(metin)
        self.kod = kod


class Isleyici(BaseHTTPRequestHandler):
    def govde(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            veri = json.loads(self.rfile.read(n) or b"{}")
        except ValueError:
            raise Hata(400, "Gövde JSON değil.")
        if not isinstance(veri, dict):
            raise Hata(400, "Gövde bir JSON nesnesi olmalı.")
        return veri

    def cihaz(self):
        anahtar = self.headers.get("X-Imza-Cihaz") or ""
        for cihaz_id, c in DURUM["cihazlar"].items():
            if secrets.compare_digest(c["anahtar"], anahtar):
                return cihaz_id
        raise Hata(401, "Cihaz anahtarı geçersiz.")

    def yanitla(self, kod, nesne):
        b = json.dumps(nesne, ensure_ascii=False).encode()
        self.send_response(kod)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(b)))
        self.end_headers()
        self.wfile.write(b)

    def isle(self, yontem):
        yol = self.path.split("?")[0].rstrip("/")
        try:
            with KILIT:
                sonuc = self.yonlendir(yontem, yol)
            self.yanitla(200, sonuc)
        except Hata as h:
            self.yanitla(h.kod, {"hata": str(h)})

    def do_GET(self):
        self.isle("GET")

    def do_POST(self):
        self.isle("POST")

    def yonlendir(self, yontem, yol):
        if yontem == "POST" and yol == "/api/imza/eslesme":
            g = self.govde()
            kod = str(g.get("kod") or "").strip().upper()
            if DURUM["kodlar"].get(kod) is not False:
                raise Hata(400, "Kod geçersiz ya da kullanılmış.")
            DURUM["kodlar"][kod] = True
            cihaz_id, anahtar = str(uuid.uuid4()), secrets.token_urlsafe(32)
            DURUM["cihazlar"][cihaz_id] = {"anahtar": anahtar, "ad": g.get("ad") or "",
                                           "sertifikaSeri": g.get("sertifikaSeri") or "",
                                           "sertifikaKonu": g.get("sertifikaKonu") or ""}
            kaydet()
            return {"cihazId": cihaz_id, "anahtar": anahtar}
        if yontem == "GET" and yol == "/api/imza/bekleyen":
            cihaz_id = self.cihaz()
            return {"istekler": [{"id": i, "ad": r["ad"], "veri_b64": r["veri_b64"]}
                                 for i, r in DURUM["istekler"].items()
                                 if r["cihazId"] == cihaz_id and r["sonuc"] is None]}
        if yontem == "POST" and yol == "/api/imza/sonuc":
            cihaz_id = self.cihaz()
            g = self.govde()
            r = DURUM["istekler"].get(str(g.get("id")))
            if r is None or r["cihazId"] != cihaz_id:
                raise Hata(404, "İstek bulunamadı.")
            if g.get("hata"):
                r["sonuc"] = {"hata": str(g["hata"])}
            elif g.get("imza"):
                r["sonuc"] = {k: g.get(k) for k in ("imza", "imzaci", "seriNo")}
            else:
                raise Hata(400, "imza ya da hata zorunlu.")
            kaydet()
            return {"durum": "kaydedildi"}
        if yontem == "POST" and yol == "/panel/kod":
            kod = "".join(secrets.choice(KOD_HARFLERI) for _ in range(8))
            DURUM["kodlar"][kod] = False
            kaydet()
            return {"kod": kod}
        if yontem == "GET" and yol == "/panel/cihazlar":
            return {"cihazlar": [{"cihazId": i, **{k: v for k, v in c.items() if k != "anahtar"}}
                                 for i, c in DURUM["cihazlar"].items()]}
        if yontem == "POST" and yol == "/panel/belge":
            g = self.govde()
            if g.get("cihazId") not in DURUM["cihazlar"]:
                raise Hata(404, "Cihaz bulunamadı.")
            if not g.get("veri_b64"):
                raise Hata(400, "veri_b64 zorunlu.")
            istek_id = str(uuid.uuid4())
            DURUM["istekler"][istek_id] = {"cihazId": g["cihazId"], "ad": g.get("ad") or "belge",
                                           "veri_b64": g["veri_b64"], "sonuc": None}
            kaydet()
            return {"id": istek_id}
        if yontem == "GET" and yol.startswith("/panel/sonuc/"):
            istek_id = yol[len("/panel/sonuc/"):]
            r = DURUM["istekler"].get(istek_id)
            if r is None:
                raise Hata(404, "İstek bulunamadı.")
            s = r["sonuc"]
            durum = "bekliyor" if s is None else ("hata" if "hata" in s else "imzalandi")
            return {"id": istek_id, "ad": r["ad"], "durum": durum, **(s or {})}
        raise Hata(404, "Bilinmeyen yol.")


if __name__ == "__main__":
    if DOSYA and os.path.exists(DOSYA):
        with open(DOSYA) as f:
            DURUM.update(json.load(f))
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Isleyici).serve_forever()
