#!/bin/bash
# Builds the service and serves it at http://127.0.0.1:${PORT:-8080}/Main.asmx: fastcgi-mono-server4 behind nginx.
set -e
cd "$(dirname "$0")"
apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel libmono-system-web-services4.0-cil libmono-sqlite4.0-cil mono-fastcgi-server4 nginx-light
dotnet build src/QuameVex
site=$PWD/src/QuameVex
mkdir -p $site/App_Data
cat > /etc/nginx/sites-enabled/quamevex <<END
server
{
	listen 127.0.0.1:${PORT:-8080};
	root $site;
	location /
	{
		include /etc/nginx/fastcgi_params;
		fastcgi_param SCRIPT_FILENAME \$document_root\$fastcgi_script_name;
		fastcgi_param PATH_INFO "";
		fastcgi_pass 127.0.0.1:9000;
	}
}
END
nginx -s reload 2>/dev/null || nginx
exec fastcgi-mono-server4 /applications=/:$site /socket=tcp:127.0.0.1:9000
