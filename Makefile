BIN = src/bin
WINDIR = $(CURDIR)/$(BIN)/windir
INSTALLERS = $(shell sed -n 's/^[^=]*Installer[A-Za-z]*=//p' src/SetupSetting.ini)
RUN = MONO_IOMAP=all windir=$(WINDIR) mono $(BIN)/TalveTix.exe

all:
	xbuild /nologo /verbosity:quiet src/TalveTix.csproj
	gcc -shared -fPIC -o $(BIN)/libkernel32.so stubs/kernel32.c
	gcc -shared -fPIC -o $(BIN)/libwinspool.drv.so stubs/winspool.c -lcups
	install -D stubs/usbprts.sh $(BIN)/AP/usbprts.exe
	mkdir -p $(WINDIR)/Temp/WelnoroTemp
	for f in $(INSTALLERS); do install stubs/installer.sh $(WINDIR)/Temp/WelnoroTemp/$$f; done

test: all
	mkdir -p tests/bin
	mcs -nologo -target:library -pkg:nunit -out:tests/bin/TalveTix.Tests.dll tests/*.cs
	xvfb-run -a nunit-console -nologo tests/bin/TalveTix.Tests.dll

run: all
	$(RUN) $(if $(MODULE),"$(MODULE)" $(if $(APONLY),APOnly))

.PHONY: all test run
