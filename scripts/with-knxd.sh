#!/usr/bin/env bash
# Runs a command in a client network namespace, with Debian's knxd as the KNXnet/IP gateway in a
# gateway namespace; the two are joined by a veth pair and nothing touches the machine's own
# interfaces. knxd on port 3671 does discovery, tunnelling, routing and device management on a
# dummy bus; a second knxd on port 3672 (tunnelling only) drops clients idle for 3 s.
# Usage (root): scripts/with-knxd.sh COMMAND [ARGS...]
# The command sees KNX_GATEWAY, KNX_GATEWAY_NAME, KNX_CLIENT and KNX_IDLE_PORT, and runs with
# MONO_IOMAP=all.
set -u
GW_NS=knxgw
CL_NS=knxcl
GW_IP=198.51.100.2
CL_IP=198.51.100.1
GW_NAME=testgw
IDLE_PORT=3672
WORK=$(mktemp -d)
PIDS=()

cleanup() {
	for pid in "${PIDS[@]}"; do kill "$pid" 2>/dev/null; wait "$pid" 2>/dev/null; done
	ip netns del "$GW_NS" 2>/dev/null
	ip netns del "$CL_NS" 2>/dev/null
	rm -rf "$WORK"
}

ip netns del "$GW_NS" 2>/dev/null
ip netns del "$CL_NS" 2>/dev/null
trap cleanup EXIT
set -e
ip netns add "$GW_NS"
ip netns add "$CL_NS"
ip -n "$GW_NS" link add veth-gw type veth peer name veth-cl netns "$CL_NS"
ip -n "$GW_NS" addr add "$GW_IP/24" dev veth-gw
ip -n "$CL_NS" addr add "$CL_IP/24" dev veth-cl
for ns in "$GW_NS:veth-gw" "$CL_NS:veth-cl"; do
	ip -n "${ns%%:*}" link set lo up
	ip -n "${ns%%:*}" link set "${ns#*:}" up
	ip -n "${ns%%:*}" route add 224.0.0.0/4 dev "${ns#*:}"
done

ip netns exec "$GW_NS" knxd -e 0.0.1 -E 0.0.2:8 -n "$GW_NAME" -D -T -R -S -b dummy: &
PIDS+=($!)
/usr/lib/knxd_args -e 0.1.1 -E 0.1.2:8 -n idlegw -T -S:$IDLE_PORT -b dummy: \
	| sed 's/^\[server\]$/[server]\nheartbeat-timeout = 3/' > "$WORK/idle.ini"
ip netns exec "$GW_NS" knxd "$WORK/idle.ini" &
PIDS+=($!)
sleep 1
set +e

ip netns exec "$CL_NS" env MONO_IOMAP=all KNX_GATEWAY="$GW_IP" KNX_GATEWAY_NAME="$GW_NAME" \
	KNX_CLIENT="$CL_IP" KNX_IDLE_PORT="$IDLE_PORT" "$@"
