#!/usr/bin/env bash
# Stand-in for the Windows profile drive, for an update under Mono. Mono 6.8 sets file times only
# to the microsecond (it calls utimes), while the setup verifies each backup by comparing creation
# and last-write times exactly, as NTFS keeps them to 100 ns: a file whose times carry digits below
# the microsecond never verifies. This makes, once, a small ext4 volume with 128-byte inodes, which
# keep whole-second times that Mono sets back exactly, mounts it on a loop device unless it is
# mounted already (as root), and prints its folder. Start the setup with HOME on it.
set -eu
image=/var/tmp/taskcheck-drive.img
folder=/mnt/taskcheck-drive
if ! mountpoint -q "$folder"; then
  if [ ! -f "$image" ]; then
    truncate -s 256M "$image"
    mkfs.ext4 -q -I 128 "$image" >&2
  fi
  mkdir -p "$folder"
  mount -o loop "$image" "$folder"
fi
printf '%s\n' "$folder"
