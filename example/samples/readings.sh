#!/usr/bin/env bash
# Prints meter readings (history,input,time,value) relative to today for the report command: two
# readings a day for the last 800 days, Heat rising by 10 and Water by 1 a day; Water has none for
# the last three days.
for ((d = 800; d >= 1; d--)); do
  day=$(date -d "-$d days" +%F)
  echo "Heat,HeatMeter,${day}T00:30:00,$((10 * (800 - d)))"
  echo "Heat,HeatMeter,${day}T23:30:00,$((10 * (800 - d) + 8))"
  if ((d > 3)); then
    echo "Water,WaterMeter,${day}T12:00:00,$((800 - d))"
  fi
done
