#!/usr/bin/env bash
# Builds and serves the site on 127.0.0.1:8085 with the SAP stand-in; Ctrl-C stops all.
set -e
cd "$(dirname "$0")"
dotnet build src/Brother
dotnet build stubs/SapService
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" src/Brother/Web.config; }
trap 'kill $(jobs -p)' EXIT
mono stubs/SapService/bin/SapService.exe "$(setting sapserviceurl)" "$(setting sapserveruserid)" "$(setting sapserverpwd | base64 -d)" &
fastcgi-mono-server4 /applications=/:src/Brother /socket=tcp:127.0.0.1:9000 &
mkdir -p obj
nginx -p "$PWD/" -c nginx.conf &
wait -n
