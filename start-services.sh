#!/usr/bin/env bash
# Starts what the tests and the example need: Redis on 127.0.0.1:6379 and the geocoder stand-in
# (stubs/geocoder) on 127.0.0.1:8089. The pids of what it starts go to .services.pids.
set -e
cd "$(dirname "$0")"

answers() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

wait_for() {
	for _ in $(seq 1 100); do
		if "$@"; then return 0; fi
		sleep 0.1
	done
	echo "not answering: $*" >&2
	return 1
}

if ! command -v redis-server >/dev/null; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq redis-server >/dev/null
fi

if ! answers 6379; then
	redis-server --bind 127.0.0.1 --port 6379 --daemonize yes --save '' --appendonly no \
		--pidfile "$PWD/redis.pid" --logfile "$PWD/redis.log"
	wait_for test -s redis.pid
	cat redis.pid >> .services.pids
	rm -f redis.pid
fi
wait_for sh -c '[ "$(redis-cli -h 127.0.0.1 -p 6379 ping 2>/dev/null)" = PONG ]'

if ! answers 8089; then
	(cd stubs/geocoder && npm ci --silent --no-audit --no-fund)
	node stubs/geocoder/server.js > geocoder.log 2>&1 < /dev/null &
	echo $! >> .services.pids
fi
wait_for answers 8089
