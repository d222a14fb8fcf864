#!/usr/bin/env bash
# Starts RalmeRex here, a Linux machine standing in for a Windows PC: Wine with CUPS stands in for
# Windows and its print spooler, and a listener on 127.0.0.1:9100 for a label printer (the queue
# "Label", the default printer; what it receives is appended to $LABEL_OUT). The first run installs
# what is missing and makes the Wine prefix; later runs only publish again when the source changed.
# Its arguments go to RalmeRex.exe, e.g. ./start.sh --version, ./start.sh --self-test.
set -euo pipefail
source "$(dirname "$0")/scripts/wine-env.sh"
wine_env_setup
wine_env_publish
wine_env_run "$@"
