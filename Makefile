# SW_MOTE: "make test" builds everything (stand-ins included) and runs the tests;
# "make run" builds, starts the device stand-in and starts SW_MOTE under Mono (under Xvfb where there is no display).
SAIDA = src/bin/Debug/net48
TESTES = tests/bin/Debug/net48
PACOTES = $(or $(NUGET_PACKAGES),$(HOME)/.nuget/packages)
PTY = $(CURDIR)/stubs/serial/libptyserial.so
TELA = $(if $(DISPLAY),,xvfb-run -a)

build:
	dotnet build tests/SW_MOTE.Tests.csproj
	gcc -shared -fPIC -O2 -o $(PTY) stubs/serial/ptyserial.c -ldl
	gcc -shared -fPIC -O2 -o $(SAIDA)/libLibCripto.so stubs/libcripto/LibCripto.c
	cp $(SAIDA)/libLibCripto.so $(TESTES)/

test: build
	timeout 900 xvfb-run -a env LD_PRELOAD=$(PTY) mono $(PACOTES)/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
		$(TESTES)/SW_MOTE.Tests.dll -noshadow

run: build
	python3 stubs/mote/mote.py & sleep 1; $(TELA) env LD_PRELOAD=$(PTY) mono $(SAIDA)/SW_MOTE.exe; kill $$!

.PHONY: build test run
