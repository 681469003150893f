[Setup]
AppName=Example
AppVersion={#AppVersion}
DefaultDirName={pf}\Example
