#!/bin/sh
# Stand-in for the vendor's USB probe AP\usbprts.exe and the device: exits 1 (connected) when its
# argument, the MDL, is one of the ';'-separated entries of USB_DEVICES, and 0 otherwise.
case ";$USB_DEVICES;" in
    *";$1;"*) exit 1 ;;
esac
exit 0
