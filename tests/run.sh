#!/usr/bin/env bash
# Starts the test servers, then builds and runs every test.
set -e
cd "$(dirname "$0")/.."
bash tests/services.sh
dotnet test tests/evleDor.Tests
