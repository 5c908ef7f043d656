#!/bin/bash
# Builds the launcher and runs each of its jobs through the real exe under Mono and Xvfb, as root
# and as an unprivileged user, driving the windows with xdotool.
cd "$(dirname "$0")/.." || exit 1
root=$PWD
dotnet build -nologo -v q || exit 1
build=$root/bin/Debug/net48
export PATH="$root/stubs:$HOME/.dotnet/tools:$PATH"
work=$(mktemp -d)
chmod 755 "$work"
passed=0
failed=0
started=()

display=90
while [ -e /tmp/.X$display-lock ]; do
    display=$((display + 1))
done
export DISPLAY=:$display
Xvfb "$DISPLAY" -screen 0 1024x768x24 -nolisten tcp >/dev/null 2>&1 &
started+=($!)
for _ in $(seq 50); do
    xdotool getdisplaygeometry >/dev/null 2>&1 && break
    sleep 0.1
done

cleanup() {
    kill "${started[@]}" 2>/dev/null
    rm -rf "$work"
}
trap cleanup EXIT

check() {
    if [ "$2" = "$3" ]; then
        passed=$((passed + 1))
        echo "ok: $1"
    else
        failed=$((failed + 1))
        echo "FALLO: $1 (esperado $3, obtenido $2)"
    fi
}

# Copies the build into $1, with the script $2 beside the exe when given.
install_copy() {
    mkdir -p "$1"
    cp "$build"/RedControl-Desinstalar.exe* "$1"/
    if [ -n "$2" ]; then
        cp "$2" "$1/Uninstall-Client.ps1"
    fi
}

# Starts the exe of folder $1 under mono with the arguments in the rest, as the user that the
# command prefix $run_as gives (root when empty), under timeout so a box left open cannot hang
# the run; sets $app, the timeout whose exit code is the exe's, and $mono, the exe's own process.
run_as=()
start_app() {
    local dir=$1
    shift
    "${run_as[@]}" timeout 120 mono "$dir/RedControl-Desinstalar.exe" "$@" &
    app=$!
    started+=($app)
    for _ in $(seq 50); do
        mono=$(pgrep -P "$app") && break
        sleep 0.1
    done
    started+=($mono)
}

# Prints the id of the first visible window whose title matches $1, waiting up to 30 s.
find_window() {
    for _ in $(seq 300); do
        xdotool search --onlyvisible --name "$1" 2>/dev/null | head -1 | grep . && return
        sleep 0.1
    done
}

# Waits up to 30 s for $app to end and sets $code to its exit code, or "vivo".
wait_exit() {
    for _ in $(seq 300); do
        if ! kill -0 "$app" 2>/dev/null; then
            wait "$app"
            code=$?
            return
        fi
        sleep 0.1
    done
    code=vivo
}

# Waits until $mono has started a child and that child is gone, then a moment for the 150 ms timer.
wait_script_done() {
    local seen=0
    for _ in $(seq 600); do
        if pgrep -P "$mono" >/dev/null; then
            seen=1
        elif [ $seen = 1 ]; then
            sleep 0.5
            return
        fi
        sleep 0.1
    done
}

# Prints $1 and all of its descendants.
tree() {
    echo "$1"
    for child in $(pgrep -P "$1"); do
        tree "$child"
    done
}

# Prints how many of the ids in $@ are still running; a zombie has ended.
alive() {
    local count=0
    for pid in "$@"; do
        ps -o stat= -p "$pid" | grep -qv '^Z' && count=$((count + 1))
    done
    echo $count
}

click_button() {
    xdotool windowfocus --sync "$1" mousemove --window "$1" 560 390 click 1
}

# --- Job "script missing": the box, then Return ends with code 2.
install_copy "$work/sin-script"
start_app "$work/sin-script"
window=$(find_window "^Desinstalar RedControl$")
check "sin script: aparece el aviso" "${window:+si}" si
[ -n "$window" ] && xdotool windowfocus --sync "$window" key Return
wait_exit
check "sin script: código 2" "$code" 2

# --- Job "not administrator", as an unprivileged user with its own readable copy and HOME.
install_copy "$work/usuario" "$root/stubs/Uninstall-Client.ps1"
mkdir -p "$work/home"
chown 65534:65534 "$work/home"
run_as=(setpriv --reuid=65534 --regid=65534 --clear-groups env HOME="$work/home")
start_app "$work/usuario"
wait_exit
check "sin permisos: la primera instancia devuelve 0" "$code" 0
retry=""
for _ in $(seq 300); do
    retry=$(pgrep -u 65534 -f -- "--elevated-retry" | head -1)
    [ -n "$retry" ] && break
    sleep 0.1
done
started+=($retry)
check "sin permisos: se relanza con --elevated-retry" "${retry:+si}" si
kill -KILL $retry 2>/dev/null

start_app "$work/usuario" --elevated-retry
window=$(find_window "^Desinstalar RedControl$")
[ -n "$window" ] && xdotool windowfocus --sync "$window" key Return
wait_exit
check "sin permisos con --elevated-retry: código 4" "$code" 4
run_as=()

# Runs the copy in "con espacio" until the script ends, then closes the window; sets $code.
run_to_end() {
    start_app "$work/con espacio"
    window=$(find_window "^Desinstalar RedControl - RedControl$")
    wait_script_done
    [ -n "$window" ] && click_button "$window"
    wait_exit
}

# --- Job "uninstall": the stand-in script removes the client folder; the build lies in a path
# with a space, which checks the quoting of the script path.
mkdir -p "$work/cliente"
touch "$work/cliente/uno.txt" "$work/cliente/dos.txt"
install_copy "$work/con espacio" "$root/stubs/Uninstall-Client.ps1"
export REDCONTROL_CLIENT_DIR="$work/cliente"
run_to_end
check "desinstalar: código 0" "$code" 0
check "desinstalar: carpeta eliminada" "$([ -e "$work/cliente" ] && echo sigue || echo eliminada)" eliminada

# The script's own failure code passes through.
export REDCONTROL_CLIENT_DIR="$work/no-existe"
run_to_end
check "desinstalar sin carpeta: código 1 del script" "$code" 1

# Without powershell.exe on PATH the window reports it and closing gives code 3.
PATH="${PATH#"$root/stubs:"}" start_app "$work/con espacio"
window=$(find_window "^Desinstalar RedControl - RedControl$")
sleep 1
check "sin PowerShell: sin proceso hijo" "$(pgrep -P "$mono")" ""
[ -n "$window" ] && click_button "$window"
wait_exit
check "sin PowerShell: código 3" "$code" 3

# --- Jobs "cancel" and "close while running": a script whose long child keeps it running.
printf 'Write-Output "Trabajando..."\n& sleep 300\n' > "$work/largo.ps1"
install_copy "$work/largo" "$work/largo.ps1"

# Starts the long script and waits for its sleep; sets $window and $pids, the whole tree.
start_long() {
    start_app "$work/largo"
    window=$(find_window "^Desinstalar RedControl - RedControl$")
    for _ in $(seq 600); do
        pids=$(tree "$app")
        pgrep -x sleep | grep -qxF -f <(echo "$pids") && return
        sleep 0.1
    done
}

start_long
click_button "$window"
wait_exit
check "cancelar: código 3" "$code" 3
check "cancelar: no queda ningún proceso del árbol" "$(alive $pids)" 0

# A title-bar close sends WM_DELETE_WINDOW; this sends the same message through libX11.
start_long
python3 - "$window" <<'PY'
import ctypes, sys
x11 = ctypes.cdll.LoadLibrary("libX11.so.6")
x11.XOpenDisplay.restype = ctypes.c_void_p
x11.XInternAtom.restype = ctypes.c_ulong
x11.XInternAtom.argtypes = [ctypes.c_void_p, ctypes.c_char_p, ctypes.c_int]
class ClientMessage(ctypes.Structure):
    _fields_ = [("type", ctypes.c_int), ("serial", ctypes.c_ulong), ("send_event", ctypes.c_int),
                ("display", ctypes.c_void_p), ("window", ctypes.c_ulong),
                ("message_type", ctypes.c_ulong), ("format", ctypes.c_int), ("data", ctypes.c_long * 5)]
class Event(ctypes.Union):
    _fields_ = [("xclient", ClientMessage), ("pad", ctypes.c_long * 24)]
display = x11.XOpenDisplay(None)
event = Event()
event.xclient.type = 33  # ClientMessage
event.xclient.window = int(sys.argv[1])
event.xclient.message_type = x11.XInternAtom(display, b"WM_PROTOCOLS", 0)
event.xclient.format = 32
event.xclient.data[0] = x11.XInternAtom(display, b"WM_DELETE_WINDOW", 0)
x11.XSendEvent.argtypes = [ctypes.c_void_p, ctypes.c_ulong, ctypes.c_int, ctypes.c_long, ctypes.c_void_p]
x11.XSendEvent(ctypes.c_void_p(display), event.xclient.window, 0, 0, ctypes.byref(event))
x11.XFlush(ctypes.c_void_p(display))
PY
wait_exit
check "cerrar la ventana: código 3" "$code" 3
check "cerrar la ventana: no queda ningún proceso del árbol" "$(alive $pids)" 0

echo "$passed passed, $failed failed"
[ $failed = 0 ]
