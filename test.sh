#!/usr/bin/env bash
# Builds and runs the tests on a clean checkout: installs (with the apt packages it lacks) a
# database, registry and data folder of the tests' own (under .test/), then runs dotnet test under
# Mono inside Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
export MONO_IOMAP=all
export MONO_REGISTRY_PATH=$PWD/.test/registry
export TV_DATA_DIR=$PWD/.test/data
export TV_DB_NAME=tvservices_test
export TV_EXTEND_URL=http://127.0.0.1:18089
rm -rf .test
./install.sh
xvfb-run -a dotnet test TVServices.slnx "$@"
