#!/usr/bin/env python3
"""Runs on the camera: flashes the firmware that RayfinUpdater.UpdateRayfinFirmwareInternal pushed
to /system/privatra/files with the camera's own update_firmware.py, passing its output on."""
import subprocess
import sys

FIRMWARE = '/system/privatra/files/firmware.hex'

print('Updating firmware to ' + FIRMWARE, flush=True)
sys.exit(subprocess.call(['python3', '/system/privatra/python/update_firmware.py', FIRMWARE]))
