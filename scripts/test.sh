#!/usr/bin/env bash
# Sets up what the tests need (PostgreSQL with a fresh schema, moto_server), builds and tests.
source "$(dirname "$0")/services.sh"
start_postgres fresh
start_dynamo
dotnet test tests/CloudantService.Tests
