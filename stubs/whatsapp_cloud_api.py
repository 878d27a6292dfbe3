#!/usr/bin/env python3
"""Sustituto local de la WhatsApp Cloud API (Graph) para desarrollo y pruebas del CRM.

No es el servicio real: atiende solo el envío de texto que usa WhatsAppCloudApiService,
POST /{version}/{phone-number-id}/messages con token Bearer. Con el token con el que se arrancó
responde messages[0].id con un id nuevo por mensaje; con otro token, el objeto de error de código 190.
GET /_recibidos devuelve los mensajes aceptados (para revisar qué llegó).

Uso: python3 whatsapp_cloud_api.py --puerto 9101 --token token-local-whatsapp
"""
import argparse
import json
import re
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

RUTA = re.compile(r"^/(v[0-9A-Za-z.]*)/([0-9]+)/messages$")
recibidos = []


class Manejador(BaseHTTPRequestHandler):
    token = None

    def _responder(self, estado, cuerpo):
        datos = json.dumps(cuerpo).encode("utf-8")
        self.send_response(estado)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def do_GET(self):
        if self.path == "/_recibidos":
            self._responder(200, recibidos)
        else:
            self._responder(404, {"error": {"message": "Ruta desconocida", "code": 100}})

    def do_POST(self):
        largo = int(self.headers.get("Content-Length") or 0)
        cuerpo = self.rfile.read(largo)
        coincidencia = RUTA.match(self.path)
        if not coincidencia:
            self._responder(404, {"error": {"message": "Unknown path components: " + self.path, "type": "OAuthException", "code": 2500}})
            return
        if self.headers.get("Authorization") != "Bearer " + self.token:
            self._responder(401, {"error": {"message": "Invalid OAuth access token - Cannot parse access token",
                                            "type": "OAuthException", "code": 190, "fbtrace_id": uuid.uuid4().hex}})
            return
        try:
            mensaje = json.loads(cuerpo.decode("utf-8"))
        except ValueError:
            self._responder(400, {"error": {"message": "Invalid JSON", "type": "OAuthException", "code": 100}})
            return
        destino = str(mensaje.get("to", ""))
        if not destino:
            self._responder(400, {"error": {"message": "(#100) The parameter to is required.", "code": 100}})
            return
        identificador = "wamid." + uuid.uuid4().hex
        recibidos.append({"id": identificador, "version": coincidencia.group(1),
                          "phone_number_id": coincidencia.group(2), "mensaje": mensaje})
        self._responder(200, {"messaging_product": "whatsapp",
                              "contacts": [{"input": destino, "wa_id": destino}],
                              "messages": [{"id": identificador}]})

    def log_message(self, formato, *args):
        pass


if __name__ == "__main__":
    argumentos = argparse.ArgumentParser()
    argumentos.add_argument("--puerto", type=int, default=9101)
    argumentos.add_argument("--token", default="token-local-whatsapp")
    opciones = argumentos.parse_args()
    Manejador.token = opciones.token
    ThreadingHTTPServer(("127.0.0.1", opciones.puerto), Manejador).serve_forever()
