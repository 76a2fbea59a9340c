#!/usr/bin/python3
# Stand-in for the maker's cloud server (not rebuilt). Two roles:
# - the login shell of the stand-in's SSH account: sshd runs `server.py -c "<request>"` with the account's
#   folder (the server root) as working folder and prints one reply, first line `true|false [message]`:
#     login USER PASSWORD          -> true | true UpdatePassword | false Mismatch
#     license USER PASSWORD        -> always refused: false NoValidLicense
#     password USER OLD NEW        -> true | false Mismatch
#     email PATH                   -> stores the e-mail (JSON) in outbox/
#     delete FOLDER / terminate FOLDER
#   Accounts: accounts.txt, one `user<TAB>sha256(password)<TAB>ok|change` a line.
# - `server.py watch ROOT ACCOUNT`: moves each job file in home/jobfiles into the case folder it names and
#   runs `[mono] ROOT/<the job's pathToSolverExe> <job file>` there, its output going to the case's progressLog.txt, followed by
#   `FILE <name>` for each file it wrote and DONE, FAILED or TERMINATED.
import hashlib, json, os, shlex, shutil, subprocess, sys, time


def inside(root, path):
    full = os.path.realpath(os.path.join(root, path.lstrip('/')))
    if not full.startswith(os.path.realpath(os.path.join(root, 'home')) + '/'):
        raise ValueError('path outside the data folders: ' + path)
    return full


def accounts(root):
    with open(os.path.join(root, 'accounts.txt')) as f:
        return [line.rstrip('\n').split('\t') for line in f if line.strip()]


def find(root, user, password):
    digest = hashlib.sha256(password.encode()).hexdigest()
    return next((a for a in accounts(root) if a[0] == user and a[1] == digest), None)


def request(root, args):
    command = args[0]
    if command == 'login':
        account = find(root, args[1], args[2])
        return 'false Mismatch' if account is None else 'true UpdatePassword' if account[2] == 'change' else 'true'
    if command == 'license':
        return 'false Mismatch' if find(root, args[1], args[2]) is None else 'false NoValidLicense'
    if command == 'password':
        if find(root, args[1], args[2]) is None:
            return 'false Mismatch'
        rows = [[a[0], hashlib.sha256(args[3].encode()).hexdigest(), 'ok'] if a[0] == args[1] else a
                for a in accounts(root)]
        with open(os.path.join(root, 'accounts.txt'), 'w') as f:
            f.writelines('\t'.join(a) + '\n' for a in rows)
        return 'true'
    if command == 'email':
        with open(inside(root, args[1]), encoding='utf-8-sig') as f:
            mail = json.load(f)
        name = os.path.join(root, 'outbox', time.strftime('%Y%m%d-%H%M%S-') + str(time.time_ns() % 10**9) + '.json')
        with open(name, 'w') as f:
            json.dump(mail, f)
        return 'true'
    if command == 'delete':
        shutil.rmtree(inside(root, args[1]), ignore_errors=True)
        return 'true'
    if command == 'terminate':
        open(os.path.join(inside(root, args[1]), '.terminate'), 'w').close()
        return 'true'
    return 'false UnknownRequest'


def run_job(root, path):
    with open(path, encoding='utf-8-sig') as f:
        job = json.load(f)
    solver = os.path.normpath(os.path.join(root, job['pathToSolverExe'].replace('\\', '/')))
    # The job names the case folder as a network share: \\LINUXSERVER\data\<hash>\<timestamp>
    case = os.path.join(root, 'home', *job['pathToCaseFolder'].strip('\\').split('\\')[1:])
    path = shutil.move(path, case)
    before = {os.path.join(d, n) for d, _, names in os.walk(case) for n in names}
    with open(os.path.join(case, 'progressLog.txt'), 'a') as log:
        if not solver.startswith(root + '/') or not os.path.exists(solver):
            log.write('ERR: The analyzer is not installed on the server\nFAILED\n')
            return
        process = subprocess.Popen((['mono'] if solver.endswith('.exe') else []) + [solver, path], cwd=case, stdout=log, stderr=subprocess.STDOUT)
        while process.poll() is None:
            if os.path.exists(os.path.join(case, '.terminate')):
                process.kill()
                process.wait()
                log.write('TERMINATED\n')
                return
            time.sleep(0.2)
        log.flush()
        written = sorted(os.path.relpath(os.path.join(d, n), case) for d, _, names in os.walk(case) for n in names
                         if os.path.join(d, n) not in before and n != 'progressLog.txt')
        log.write(''.join('FILE ' + w + '\n' for w in written) + ('DONE\n' if process.returncode == 0 else 'FAILED\n'))


def watch(root, account):
    jobs = os.path.join(root, 'home', 'jobfiles')
    while True:
        for name in sorted(os.listdir(jobs)):
            if name.endswith('.json'):
                try:
                    run_job(root, os.path.join(jobs, name))
                except Exception as e:
                    print('job', name, 'failed:', e, file=sys.stderr)
                # The analyzer runs as root: the account gets its outputs, so it can download and delete them.
                subprocess.run(['chown', '-R', account, os.path.join(root, 'home')])
        time.sleep(0.3)


if __name__ == '__main__':
    if sys.argv[1] == 'watch':
        watch(os.path.realpath(sys.argv[2]), sys.argv[3])
    else:
        try:
            print(request(os.getcwd(), shlex.split(sys.argv[2])))
        except Exception as e:
            print('false ServerError')
            print(e, file=sys.stderr)
