# Shared by start.sh and test.sh: build the site and the stand-ins, start and stop them.
top=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)

build_all() {
    dotnet build "$top/src/bratalix.csproj" -nologo -v q &&
    dotnet build "$top/stubs/Services/Services.csproj" -nologo -v q
}

wait_for_port() {
    for _ in $(seq 1 100); do
        (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0
        sleep 0.2
    done
    echo "nothing answers on 127.0.0.1:$1" >&2
    return 1
}

start_all() {
    run="$1"
    mkdir -p "$run/tmp" "$run/mail"
    dotnet "$top/stubs/Services/bin/Debug/net10.0/Services.dll" "$run/mail" >"$run/services.out" 2>&1 &
    echo $! >"$run/services.pid"
    fastcgi-mono-server4 /applications=/:"$top/src/" /socket=tcp:127.0.0.1:9000 /logfile="$run/fastcgi.log" /printlog=false >"$run/fastcgi.out" 2>&1 &
    echo $! >"$run/fastcgi.pid"
    nginx -p "$run/" -c "$top/deploy/nginx.conf"
    wait_for_port 8081 && wait_for_port 2525 && wait_for_port 9000 && wait_for_port 8080 && curl -s -o /dev/null --max-time 120 http://127.0.0.1:8080/Login/Index
}

stop_all() {
    run="$1"
    if [ -f "$run/nginx.pid" ]; then
        nginx -p "$run/" -c "$top/deploy/nginx.conf" -s stop || true
    fi
    for pidfile in "$run"/*.pid; do
        if [ -f "$pidfile" ]; then
            kill "$(cat "$pidfile")" 2>/dev/null || true
            rm -f "$pidfile"
        fi
    done
    return 0
}
