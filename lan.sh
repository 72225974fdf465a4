#!/bin/sh
# Runs a command inside the project's own network namespace:
# loopback with multicast, a veth pair up, and no route out.
NS=veapp
if ! ip netns list | grep -qw "$NS"; then
  ip netns add "$NS"
  ip netns exec "$NS" sh -c 'ip link set lo up; ip link set lo multicast on;
    ip link add ve0 type veth peer name ve1; ip link set ve0 up; ip link set ve1 up;
    ip route add 224.0.0.0/4 dev lo'
fi
exec ip netns exec "$NS" "$@"
