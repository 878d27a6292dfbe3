#!/usr/bin/env python3
"""Sustituto local de los proveedores de IA (OpenAI, API compatible, Gemini y Anthropic) para
desarrollo y pruebas del CRM.

No es un modelo: atiende las formas de petición de los adaptadores del CRM y arma la respuesta a
partir de la petición. La prueba de conexión ("Responde solamente con la palabra OK.") responde OK;
el análisis de un lead responde el objeto JSON que pide el prompt, con datos tomados del contexto
del lead recibido. Si se arrancó con --clave, una petición que trae otra clave recibe 401.
GET /_recibidos devuelve las peticiones recibidas (para revisar qué llegó).

Rutas: POST /v1/chat/completions (OpenAI y compatible), POST /v1beta/models/{modelo}:generateContent
(Gemini), POST /v1/messages (Anthropic).
Uso: python3 ia_proveedores.py --puerto 9102 [--clave CLAVE]
"""
import argparse
import json
import re
from datetime import datetime, timedelta
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

recibidos = []


def campos_contexto(texto):
    campos, actividades = {}, []
    for linea in texto.splitlines():
        if linea.startswith("- "):
            actividades.append(linea[2:])
        elif ": " in linea:
            clave, valor = linea.split(": ", 1)
            campos[clave.strip()] = valor.strip()
    return campos, actividades


def analizar(contexto):
    campos, actividades = campos_contexto(contexto)
    empresa = campos.get("Empresa", "el lead")
    producto = campos.get("Producto", "el producto")
    estado = campos.get("Estado", "sin dato")
    try:
        hoy = datetime.strptime(campos.get("Fecha actual", ""), "%Y-%m-%d %H:%M")
    except ValueError:
        hoy = datetime.now()
    prioridad = campos.get("Prioridad actual", "")
    if estado in ("Interesado", "Respondió"):
        prioridad = "A"
    elif prioridad not in ("A", "B", "C"):
        prioridad = "B"
    acciones = {"Nuevo": "Enviar un primer mensaje de presentación",
                "Contactado": "Hacer seguimiento por WhatsApp",
                "Respondió": "Responder y proponer una demostración",
                "Interesado": "Agendar una demostración"}
    ultima = actividades[0].split(" | ")[1] if actividades and " | " in actividades[0] else "ninguna"
    return {
        "resumen": "%s (%s, %s) en estado %s por %s; %d actividades recientes." % (
            empresa, campos.get("Rubro", "sin dato"), campos.get("Ciudad", "sin dato"), estado, producto, len(actividades)),
        "prioridad": prioridad,
        "proxima_accion": acciones.get(estado, "Revisar el caso y definir el siguiente paso"),
        "fecha_proxima_accion": (hoy + timedelta(days=1)).replace(hour=10, minute=0).strftime("%Y-%m-%dT%H:%M:%S"),
        "mensaje_whatsapp": "Hola, le escribimos por %s para %s. ¿Le parece si coordinamos una breve llamada?" % (producto, empresa),
        "explicacion": "Estado %s; última actividad: %s." % (estado, ultima),
        "confianza": min(95, 50 + 10 * len(actividades)),
    }


def responder_texto(textos):
    entrada = "\n".join(textos)
    if "Responde solamente con la palabra OK" in entrada:
        return "OK"
    contexto = next((t for t in textos if "Empresa: " in t), entrada)
    return json.dumps(analizar(contexto), ensure_ascii=False)


class Manejador(BaseHTTPRequestHandler):
    clave = None

    def _responder(self, estado, cuerpo):
        datos = json.dumps(cuerpo, ensure_ascii=False).encode("utf-8")
        self.send_response(estado)
        self.send_header("Content-Type", "application/json; charset=utf-8")
        self.send_header("Content-Length", str(len(datos)))
        self.end_headers()
        self.wfile.write(datos)

    def do_GET(self):
        if self.path == "/_recibidos":
            self._responder(200, recibidos)
        else:
            self._responder(404, {"error": {"message": "Ruta desconocida"}})

    def do_POST(self):
        largo = int(self.headers.get("Content-Length") or 0)
        try:
            peticion = json.loads(self.rfile.read(largo).decode("utf-8"))
        except ValueError:
            self._responder(400, {"error": {"message": "JSON inválido"}})
            return
        autorizacion = self.headers.get("Authorization", "")
        clave = (autorizacion[7:] if autorizacion.startswith("Bearer ") else None) \
            or self.headers.get("x-api-key") or self.headers.get("x-goog-api-key") or self.headers.get("api-key")
        recibidos.append({"ruta": self.path, "clave_presente": bool(clave), "peticion": peticion})
        if self.clave and clave and clave != self.clave:
            self._responder(401, {"error": {"message": "Clave API inválida", "type": "invalid_request_error"}})
            return

        if self.path.rstrip("/").endswith("/chat/completions"):
            textos = [m.get("content", "") for m in peticion.get("messages", [])]
            texto = responder_texto(textos)
            self._responder(200, {"object": "chat.completion", "model": peticion.get("model"),
                                  "choices": [{"index": 0, "message": {"role": "assistant", "content": texto}, "finish_reason": "stop"}],
                                  "usage": {"prompt_tokens": len(" ".join(textos).split()), "completion_tokens": len(texto.split())}})
        elif re.match(r"^/v1beta/models/[^/]+:generateContent$", self.path):
            textos = [p.get("text", "") for c in peticion.get("contents", []) for p in c.get("parts", [])]
            texto = responder_texto(textos)
            self._responder(200, {"candidates": [{"content": {"role": "model", "parts": [{"text": texto}]}, "finishReason": "STOP"}],
                                  "usageMetadata": {"promptTokenCount": len(" ".join(textos).split()), "candidatesTokenCount": len(texto.split())}})
        elif self.path == "/v1/messages":
            textos = [m.get("content", "") if isinstance(m.get("content"), str) else
                      " ".join(b.get("text", "") for b in m.get("content", [])) for m in peticion.get("messages", [])]
            texto = responder_texto(textos)
            self._responder(200, {"type": "message", "role": "assistant", "model": peticion.get("model"),
                                  "content": [{"type": "text", "text": texto}], "stop_reason": "end_turn",
                                  "usage": {"input_tokens": len(" ".join(textos).split()), "output_tokens": len(texto.split())}})
        else:
            self._responder(404, {"error": {"message": "Ruta desconocida: " + self.path}})

    def log_message(self, formato, *args):
        pass


if __name__ == "__main__":
    argumentos = argparse.ArgumentParser()
    argumentos.add_argument("--puerto", type=int, default=9102)
    argumentos.add_argument("--clave", default=None)
    opciones = argumentos.parse_args()
    Manejador.clave = opciones.clave
    ThreadingHTTPServer(("127.0.0.1", opciones.puerto), Manejador).serve_forever()
