# Functions that make this Linux machine stand in for the Windows PC RalmeRex runs on: Wine with
# CUPS for Windows and its spooler, and a socket listener on 127.0.0.1:9100 for the label printer.
# Source it (start.sh, .ci/run and the end-to-end tests do), call wine_env_setup, then
# wine_env_publish and wine_env_run. Each step is skipped when already done.
# Settings (environment): RALMEREX_HOME (default ~/.ralmerex), WINEPREFIX (default
# $RALMEREX_HOME/wine), LABEL_OUT (the file the label printer's bytes are appended to),
# RALMEREX_PROJECT (the project published) and RALMEREX_OUT (where it is published).

WINE_ENV_REPO=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
RALMEREX_HOME=${RALMEREX_HOME:-$HOME/.ralmerex}
export WINEPREFIX=${WINEPREFIX:-$RALMEREX_HOME/wine} WINEDEBUG=${WINEDEBUG:--all}
LABEL_OUT=${LABEL_OUT:-$RALMEREX_HOME/label-printer.out}
RALMEREX_PROJECT=${RALMEREX_PROJECT:-$WINE_ENV_REPO/RalmeRex.Host}
# Debian's Wine on an Arm machine runs only Arm64 Windows programs.
[ "$(uname -m)" = aarch64 ] && WINE_ENV_RID=win-arm64 || WINE_ENV_RID=win-x64
RALMEREX_OUT=${RALMEREX_OUT:-$WINE_ENV_REPO/out/$WINE_ENV_RID}
WINE_ENV_SCREEN=${WINE_ENV_SCREEN:-1280x800x24}
[ "$(id -u)" = 0 ] && WINE_ENV_SUDO= || WINE_ENV_SUDO=sudo

# Debian packages, installed only where a command or folder they bring is missing.
wine_env_packages() {
    local want=() pair
    for pair in wine:wine wine64:/usr/lib/wine/wine64 xvfb:xvfb-run xauth:xauth cups:/usr/sbin/cupsd \
        cups-client:lpadmin cups-bsd:lpr netcat-openbsd:nc fonts-liberation:/usr/share/fonts/truetype/liberation \
        fonts-wine:/usr/share/wine/fonts; do
        [ -e "${pair#*:}" ] || command -v "${pair#*:}" >/dev/null || want+=("${pair%%:*}")
    done
    [ ${#want[@]} = 0 ] && return
    echo "installing ${want[*]}" >&2
    $WINE_ENV_SUDO apt-get update -qq &&
        DEBIAN_FRONTEND=noninteractive $WINE_ENV_SUDO apt-get install -y -qq --no-install-recommends "${want[@]}" >/dev/null
}

# Runs a command on $DISPLAY, or on a new Xvfb screen where there is none.
wine_env_display() {
    if [ -n "${DISPLAY:-}" ]; then "$@"; else xvfb-run -a -s "-screen 0 $WINE_ENV_SCREEN" "$@"; fi
}

# A Wine prefix, made once without prompts, with Arial, Segoe UI and the like mapped to fonts it has.
wine_env_prefix() {
    [ -f "$WINEPREFIX/.ralmerex-ready" ] && return
    echo "making the Wine prefix $WINEPREFIX" >&2
    mkdir -p "$WINEPREFIX"
    cat > "$WINEPREFIX/fonts.reg" <<'REG'
REGEDIT4

[HKEY_CURRENT_USER\Software\Wine\Fonts\Replacements]
"Arial"="Liberation Sans"
"Times New Roman"="Liberation Serif"
"Courier New"="Liberation Mono"
"Microsoft Sans Serif"="Tahoma"
"Segoe UI"="Tahoma"
REG
    WINEDLLOVERRIDES="mscoree,mshtml=" wine_env_display sh -c \
        'wineboot -i && wine regedit /S "$WINEPREFIX/fonts.reg" && wineserver -w' || return
    cp /usr/share/wine/fonts/*.ttf "$WINEPREFIX/drive_c/windows/Fonts/" && touch "$WINEPREFIX/.ralmerex-ready"
}

# CUPS, with the raw queue "Label" as the default printer, sent to the listener on 127.0.0.1:9100,
# which appends each job to $LABEL_OUT. A file: device would not do: CUPS writes nothing to it.
wine_env_printer() {
    if ! lpstat -r 2>/dev/null | grep -q 'is running'; then
        $WINE_ENV_SUDO /usr/sbin/cupsd || return
        local i; for i in $(seq 50); do lpstat -r 2>/dev/null | grep -q 'is running' && break; sleep 0.1; done
    fi
    local pidfile=/tmp/ralmerex-label-listener.pid pid   # one for the machine, as the port is
    pid=$(cat "$pidfile" 2>/dev/null || true)
    if [ -z "$pid" ] || ! grep -qaF -- "$LABEL_OUT" "/proc/$pid/cmdline" 2>/dev/null; then
        [ -n "$pid" ] && kill -- "-$pid" 2>/dev/null   # an earlier listener, for another file
        mkdir -p "$RALMEREX_HOME" "$(dirname "$LABEL_OUT")" && touch "$LABEL_OUT"
        # In a session of its own, so that ^C on the program leaves it running; it writes its pid.
        setsid bash -c 'echo $$ > "$2"; while :; do nc -l 127.0.0.1 9100 >> "$1" </dev/null || sleep 1; done' \
            label-listener "$LABEL_OUT" "$pidfile" >/dev/null 2>&1 &
        sleep 0.2
    fi
    # Raw: Wine hands jobs to CUPS as text/plain, which a driver queue would print as a picture.
    lpstat -v Label 2>/dev/null | grep -q 'socket://127.0.0.1:9100' ||
        $WINE_ENV_SUDO lpadmin -p Label -E -v socket://127.0.0.1:9100 -m raw 2>/dev/null || return
    lpstat -d 2>/dev/null | grep -q ': Label$' || $WINE_ENV_SUDO lpadmin -d Label
    echo "label printer: the bytes sent to \"Label\" are appended to $LABEL_OUT" >&2
}

wine_env_setup() { wine_env_packages && wine_env_prefix && wine_env_printer; }

# A self-contained build of $RALMEREX_PROJECT in $RALMEREX_OUT, made again only when a
# file of the source tree is newer than the last one.
wine_env_publish() {
    local stamp=$RALMEREX_OUT/.published src
    src=$(git -C "$RALMEREX_PROJECT" rev-parse --show-toplevel 2>/dev/null || echo "$RALMEREX_PROJECT")
    [ -f "$stamp" ] && [ -z "$(find "$src" \( -name bin -o -name obj -o -name .git -o -path "$RALMEREX_OUT" \) \
        -prune -o -type f -newer "$stamp" -print -quit)" ] && return
    echo "publishing $RALMEREX_PROJECT to $RALMEREX_OUT" >&2
    dotnet publish "$RALMEREX_PROJECT" -c Release -r "$WINE_ENV_RID" --self-contained -o "$RALMEREX_OUT" \
        --nologo -v q -clp:ErrorsOnly >&2 && touch "$stamp"
}

# Runs RalmeRex.exe with the given arguments; a crash ends it at once instead of waiting in winedbg.
# Write-xor-execute off: under Wine its double mapping fails when a dynamic method's code is freed.
wine_env_run() {
    WINEDLLOVERRIDES="winedbg.exe=d" DOTNET_EnableWriteXorExecute=0 wine_env_display wine "$RALMEREX_OUT/RalmeRex.exe" "$@"
}
