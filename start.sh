#!/usr/bin/env bash
# Arranca el CRM en http://127.0.0.1:${PUERTO:-8080}/ con nginx y fastcgi-mono-server4, en primer
# plano hasta Ctrl+C. Compila (salvo SIN_COMPILAR=1) y crea la base SQLite desde
# App_Data/Esquema.sql cuando no existe.
#   SITIO        raíz del sitio (por defecto CRM.Talvino.Web)
#   PUERTO       puerto HTTP (8080)      PUERTO_FCGI  puerto FastCGI interno (9080)
# También arranca los sustitutos locales de stubs/: la WhatsApp Cloud API en PUERTO_WHATSAPP (9101,
# token WHATSAPP_TOKEN, por defecto token-local-whatsapp; Web.config apunta a ese puerto con
# WhatsAppCloudApi:GraphBaseUrl) y los proveedores de IA en PUERTO_IA (9102; la "URL base" de la
# integración de IA de la empresa se configura como http://127.0.0.1:9102).
set -euo pipefail
raiz=$(cd "$(dirname "$0")" && pwd)
sitio=$(cd "${SITIO:-$raiz/CRM.Talvino.Web}" && pwd)
puerto=${PUERTO:-8080}
puerto_fcgi=${PUERTO_FCGI:-9080}

if [ "${SIN_COMPILAR:-0}" != 1 ]; then
    dotnet build "$raiz/CRM.Talvino.Web/CRM.Talvino.Web.csproj" -nologo -v q
fi

if [ ! -f "$sitio/App_Data/CRM_Talvino.db" ]; then
    sqlite3 "$sitio/App_Data/CRM_Talvino.db" < "$sitio/App_Data/Esquema.sql"
fi

run=$(mktemp -d)
# Con nginx arrancado como root, su worker corre como nobody y guarda ahí los cuerpos grandes.
chmod 755 "$run"
cat > "$run/nginx.conf" <<CONF
daemon off;
worker_processes 1;
pid $run/nginx.pid;
error_log $run/error.log;
events { worker_connections 256; }
http {
    access_log off;
    client_max_body_size 12m;
    client_body_temp_path $run/body;
    fastcgi_temp_path $run/fastcgi;
    proxy_temp_path $run/proxy;
    uwsgi_temp_path $run/uwsgi;
    scgi_temp_path $run/scgi;
    server {
        listen 127.0.0.1:$puerto;
        root $sitio;
        location / {
            fastcgi_pass 127.0.0.1:$puerto_fcgi;
            include /etc/nginx/fastcgi_params;
            fastcgi_param PATH_INFO "";
            fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
        }
    }
}
CONF

trap 'kill $(jobs -p) 2>/dev/null; rm -rf "$run"' EXIT INT TERM
python3 "$raiz/stubs/whatsapp_cloud_api.py" --puerto "${PUERTO_WHATSAPP:-9101}" --token "${WHATSAPP_TOKEN:-token-local-whatsapp}" &
python3 "$raiz/stubs/ia_proveedores.py" --puerto "${PUERTO_IA:-9102}" &
LD_LIBRARY_PATH="$sitio/bin${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}" \
    fastcgi-mono-server4 /applications=/:"$sitio"/ /socket=tcp:127.0.0.1:"$puerto_fcgi" &
nginx -c "$run/nginx.conf" &
echo "CRM en http://127.0.0.1:$puerto/"
wait -n
