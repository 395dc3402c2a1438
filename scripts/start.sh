#!/usr/bin/env bash
# Starts the service with PostgreSQL, moto_server (DynamoDB) and a local SMTP receiver.
# Arguments are handed to the service, e.g. "remove".
source "$(dirname "$0")/services.sh"
start_postgres
start_dynamo
if ! (exec 3<>/dev/tcp/127.0.0.1/25) 2>/dev/null; then
    python3 -W ignore -m smtpd -n -c DebuggingServer 127.0.0.1:25 &
    STARTED+=($!)
fi
dotnet run --project src -- "$@"
