/*
 * Calls each git tool end to end through a freshly started server, on repositories made with the
 * tools themselves. Successes come from CallAsync and error texts from FailAsync, and results are
 * checked against file contents or against git run directly through Server.Git.
 */
namespace GitMcp.Server.Tests;

/// <summary>Every git tool, called through the running server on repositories made with the tools.</summary>
public class GitToolsTests
{
    [Fact]
    public async Task Init_makes_a_new_folder_and_clone_copies_the_repository()
    {
        await using var server = await Server.StartAsync();
        // The "new/repo" folders don't exist yet, so init has to make them before anything can be
        // committed or cloned.
        var repo = await server.NewRepoAsync("new/repo");
        await server.CommitFileAsync(repo, "a.txt", "a\n", "first");

        var clone = server.PathOf("clone");
        await server.CallAsync("git_clone", new { url = repo, destination = clone });

        // Only the subject of the clone's last commit is compared, which is enough to show the
        // history came across.
        Assert.Equal("first", Server.Git(clone, "log", "-1", "--format=%s"));
    }

    [Fact]
    public async Task Inspect_tools_show_status_history_diffs_and_blame()
    {
        await using var server = await Server.StartAsync();
        var repo = await server.NewRepoAsync("repo");
        await server.CommitFileAsync(repo, "a.txt", "one\ntwo\n", "first");
        // a.txt gets an unstaged edit and b.txt is staged as new, so status, the plain diff and
        // the staged diff each see a different change.
        File.WriteAllText(Path.Combine(repo, "a.txt"), "one\nTWO\n");
        File.WriteAllText(Path.Combine(repo, "b.txt"), "new\n");
        await server.CallAsync("git_add", new { repoPath = repo, paths = new[] { "b.txt" } });

        var status = await server.CallAsync("git_status", new { repoPath = repo });
        Assert.Contains("new file:   b.txt", status);
        Assert.Contains("modified:   a.txt", status);
        Assert.Contains("first", await server.CallAsync("git_log", new { repoPath = repo, oneline = true }));
        // The repository has one commit, and its patch added the line "two".
        Assert.Contains("+two", await server.CallAsync("git_show", new { repoPath = repo }));
        // With a path the committed blob is shown, not the edited file; its trailing newline goes
        // because GitAsync trims the end of the answer.
        Assert.Equal("one\ntwo", await server.CallAsync("git_show", new { repoPath = repo, path = "a.txt" }));
        var unstaged = await server.CallAsync("git_diff", new { repoPath = repo });
        Assert.Contains("+TWO", unstaged);
        // b.txt is only in the index, so the diff against the index must leave it out.
        Assert.DoesNotContain("+new", unstaged);
        Assert.Contains("+new", await server.CallAsync("git_diff", new { repoPath = repo, staged = true }));
        var blame = await server.CallAsync("git_blame", new { repoPath = repo, path = "a.txt", revision = "HEAD", startLine = 2, endLine = 2 });
        Assert.Contains("two", blame);
        Assert.DoesNotContain("one", blame);
    }

    [Fact]
    public async Task Stage_and_commit_tools_record_adds_removes_moves_and_amends()
    {
        await using var server = await Server.StartAsync();
        var repo = await server.NewRepoAsync("repo");
        await server.CommitFileAsync(repo, "a.txt", "a\n", "first");
        await server.CommitFileAsync(repo, "b.txt", "b\n", "second");

        // With no message and no amend the commit is refused with the tool's own text, not a git
        // error.
        Assert.Contains("A commit message is required.", await server.FailAsync("git_commit", new { repoPath = repo }));
        await server.CallAsync("git_rm", new { repoPath = repo, paths = new[] { "b.txt" } });
        await server.CallAsync("git_mv", new { repoPath = repo, source = "a.txt", destination = "c.txt" });
        await server.CallAsync("git_commit", new { repoPath = repo, message = "third" });
        File.WriteAllText(Path.Combine(repo, "c.txt"), "c\n");
        // Amending with all stages the new c.txt text into the third commit and keeps its subject.
        await server.CallAsync("git_commit", new { repoPath = repo, amend = true, all = true });

        Assert.Equal("third", Server.Git(repo, "log", "-1", "--format=%s"));
        // first, second and third: the amend replaced the third commit instead of adding a fourth.
        Assert.Equal("3", Server.Git(repo, "rev-list", "--count", "HEAD"));
        // b.txt was removed and a.txt moved, so c.txt is the only tracked file left.
        Assert.Equal("c.txt", Server.Git(repo, "ls-files"));
        Assert.Equal("c\n", File.ReadAllText(Path.Combine(repo, "c.txt")));
    }

    [Fact]
    public async Task Undo_tools_discard_changes_and_keep_a_backup_of_them()
    {
        await using var server = await Server.StartAsync();
        var repo = await server.NewRepoAsync("repo");
        var file = Path.Combine(repo, "a.txt");
        await server.CommitFileAsync(repo, "a.txt", "one\n", "first");

        File.WriteAllText(file, "changed\n");
        // Restore with a path brings the working file back to its committed text.
        await server.CallAsync("git_restore", new { repoPath = repo, paths = new[] { "a.txt" } });
        Assert.Equal("one\n", File.ReadAllText(file));

        File.WriteAllText(file, "staged\n");
        await server.CallAsync("git_add", new { repoPath = repo, paths = new[] { "a.txt" } });
        // Reset with a path only unstages a.txt; the working file keeps "staged", so the hard
        // reset below has a change to back up.
        await server.CallAsync("git_reset", new { repoPath = repo, paths = new[] { "a.txt" } });
        Assert.Equal("", Server.Git(repo, "diff", "--cached", "--name-only"));
        // Before this write, BackupAsync runs git stash create, whose commit holds the "staged"
        // text, and points refs/gitmcp/backup at it with the message "before git reset". Restore
        // and the first reset wrote reflog entries too, but the reflog lists newest first, so the
        // check below sees this one.
        await server.CallAsync("git_reset", new { repoPath = repo, mode = "hard" });
        Assert.Equal("one\n", File.ReadAllText(file));

        // The changes the hard reset threw away come back from the backup ref.
        Assert.StartsWith("before git reset", Server.Git(repo, "reflog", "--format=%gs", "refs/gitmcp/backup"));
        // rev-parse turns the backup ref into a commit id; since stash create made a stash-shaped
        // commit, stash apply can bring "staged" back.
        Server.Git(repo, "stash", "apply", Server.Git(repo, "rev-parse", "refs/gitmcp/backup"));
        Assert.Equal("staged\n", File.ReadAllText(file));

        File.WriteAllText(Path.Combine(repo, "junk.txt"), "x");
        // With dryRun left out, clean only reports what it would remove and the file stays.
        Assert.Contains("Would remove junk.txt", await server.CallAsync("git_clean", new { repoPath = repo }));
        Assert.True(File.Exists(Path.Combine(repo, "junk.txt")));
        // Only an explicit dryRun false deletes the untracked file.
        await server.CallAsync("git_clean", new { repoPath = repo, dryRun = false });
        Assert.False(File.Exists(Path.Combine(repo, "junk.txt")));
    }

    [Fact]
    public async Task Branch_tools_create_list_rename_delete_and_switch()
    {
        await using var server = await Server.StartAsync();
        var repo = await server.NewRepoAsync("repo");
        await server.CommitFileAsync(repo, "a.txt", "a\n", "first");

        await server.CallAsync("git_branch_create", new { repoPath = repo, name = "feature" });
        Assert.Contains("feature", await server.CallAsync("git_branch_list", new { repoPath = repo }));
        await server.CallAsync("git_branch_rename", new { repoPath = repo, oldName = "feature", newName = "topic" });
        // The list is matched as text, so "feature" must be gone entirely after the rename.
        var branches = await server.CallAsync("git_branch_list", new { repoPath = repo });
        Assert.Contains("topic", branches);
        Assert.DoesNotContain("feature", branches);
        await server.CallAsync("git_branch_delete", new { repoPath = repo, name = "topic" });
        Assert.DoesNotContain("topic", await server.CallAsync("git_branch_list", new { repoPath = repo }));

        // newBranch makes checkout create the branch and move onto it.
        await server.CallAsync("git_checkout", new { repoPath = repo, newBranch = "work" });
        Assert.Equal("work", Server.Git(repo, "branch", "--show-current"));
        File.WriteAllText(Path.Combine(repo, "a.txt"), "changed\n");
        // With paths instead of a branch, checkout puts a.txt back to its staged text rather than
        // switching.
        await server.CallAsync("git_checkout", new { repoPath = repo, paths = new[] { "a.txt" } });
        Assert.Equal("a\n", File.ReadAllText(Path.Combine(repo, "a.txt")));

        await server.CallAsync("git_switch", new { repoPath = repo, branch = "other", create = true });
        Assert.Equal("other", Server.Git(repo, "branch", "--show-current"));
        // Detaching at main leaves HEAD on no branch, so --show-current prints nothing.
        await server.CallAsync("git_switch", new { repoPath = repo, branch = "main", detach = true });
        Assert.Equal("", Server.Git(repo, "branch", "--show-current"));

        // A name starting with '-' would be read by git as an option, so the tool refuses it with
        // its own message.
        Assert.Contains("must not start with '-'", await server.FailAsync("git_branch_create", new { repoPath = repo, name = "-x" }));
    }

    [Fact]
    public async Task Integrate_tools_merge_rebase_cherry_pick_through_a_conflict_and_revert()
    {
        await using var server = await Server.StartAsync();
        var repo = await server.NewRepoAsync("repo");
        await server.CommitFileAsync(repo, "a.txt", "a\n", "base");
        await server.CallAsync("git_switch", new { repoPath = repo, branch = "feature", create = true });
        await server.CommitFileAsync(repo, "f.txt", "f\n", "feature work");
        await server.CallAsync("git_switch", new { repoPath = repo, branch = "main" });
        await server.CommitFileAsync(repo, "m.txt", "m\n", "main work");

        // main has work of its own here, and noFastForward also forces a merge commit; rev-list
        // --parents prints the commit and its two parents, three ids in all.
        await server.CallAsync("git_merge", new { repoPath = repo, branches = new[] { "feature" }, noFastForward = true });
        Assert.Equal(3, Server.Git(repo, "rev-list", "--parents", "-n1", "HEAD").Split(' ').Length);

        // main~1 is the merge's first parent, the "main work" commit, so topic starts behind main.
        await server.CallAsync("git_switch", new { repoPath = repo, branch = "topic", create = true, startPoint = "main~1" });
        await server.CommitFileAsync(repo, "t.txt", "t\n", "topic work");
        await server.CallAsync("git_rebase", new { repoPath = repo, upstream = "main" });
        // After the rebase, topic's one commit sits directly on top of main.
        Assert.Equal(Server.Git(repo, "rev-parse", "main"), Server.Git(repo, "rev-parse", "HEAD~1"));

        // Both sides add c.txt, so the pick stops on a conflict until it is resolved.
        await server.CallAsync("git_switch", new { repoPath = repo, branch = "main" });
        await server.CommitFileAsync(repo, "c.txt", "main\n", "main c");
        // side starts at the merge, before "main c", so side and main each add their own c.txt.
        await server.CallAsync("git_switch", new { repoPath = repo, branch = "side", create = true, startPoint = "main~1" });
        await server.CommitFileAsync(repo, "c.txt", "side\n", "side c");
        await server.CallAsync("git_switch", new { repoPath = repo, branch = "main" });
        // The pick fails with git's "could not apply" text and stays in progress for the continue
        // below.
        Assert.Contains("could not apply", await server.FailAsync("git_cherry_pick", new { repoPath = repo, commits = new[] { "side" } }));
        File.WriteAllText(Path.Combine(repo, "c.txt"), "both\n");
        await server.CallAsync("git_add", new { repoPath = repo, paths = new[] { "c.txt" } });
        // With c.txt resolved and staged, continue ends the pick, and the new commit keeps the
        // subject "side c".
        await server.CallAsync("git_cherry_pick", new { repoPath = repo, action = "continue" });
        Assert.Equal("side c", Server.Git(repo, "log", "-1", "--format=%s"));

        await server.CallAsync("git_revert", new { repoPath = repo, commits = new[] { "HEAD" } });
        // Reverting the picked commit takes c.txt back to the "main" text it had before the pick.
        Assert.Equal("main\n", File.ReadAllText(Path.Combine(repo, "c.txt")));

        // An action the tool doesn't know is refused with its own message.
        Assert.Contains("Unknown action 'bogus' for merge", await server.FailAsync("git_merge", new { repoPath = repo, action = "bogus" }));
    }

    [Fact]
    public async Task Stash_tools_push_list_show_apply_pop_and_drop()
    {
        await using var server = await Server.StartAsync();
        var repo = await server.NewRepoAsync("repo");
        var file = Path.Combine(repo, "a.txt");
        await server.CommitFileAsync(repo, "a.txt", "a\n", "first");

        File.WriteAllText(file, "wip\n");
        // Push parks the "wip" edit and puts a.txt back to its committed text.
        await server.CallAsync("git_stash_push", new { repoPath = repo, message = "parked" });
        Assert.Equal("a\n", File.ReadAllText(file));
        Assert.Contains("parked", await server.CallAsync("git_stash_list", new { repoPath = repo }));
        // Stash "0" names the newest entry, and its summary lists a.txt as changed.
        Assert.Contains("a.txt", await server.CallAsync("git_stash_show", new { repoPath = repo, stash = "0" }));

        // With no stash named, apply uses the newest entry and leaves it in the list, so after the
        // restore the pop can still bring "wip" back.
        await server.CallAsync("git_stash_apply", new { repoPath = repo });
        Assert.Equal("wip\n", File.ReadAllText(file));
        await server.CallAsync("git_restore", new { repoPath = repo, paths = new[] { "a.txt" } });
        await server.CallAsync("git_stash_pop", new { repoPath = repo });
        Assert.Equal("wip\n", File.ReadAllText(file));
        // Pop removed the only entry, so git stash list prints nothing and GitAsync answers with
        // its no-output text.
        Assert.Equal("(done, no output)", await server.CallAsync("git_stash_list", new { repoPath = repo }));

        await server.CallAsync("git_stash_push", new { repoPath = repo });
        // Drop throws the parked change away, so the list is empty and a.txt keeps its committed
        // text.
        await server.CallAsync("git_stash_drop", new { repoPath = repo });
        Assert.Equal("(done, no output)", await server.CallAsync("git_stash_list", new { repoPath = repo }));
        Assert.Equal("a\n", File.ReadAllText(file));
    }

    [Fact]
    public async Task Tag_tools_create_lightweight_and_annotated_tags_list_and_delete()
    {
        await using var server = await Server.StartAsync();
        var repo = await server.NewRepoAsync("repo");
        await server.CommitFileAsync(repo, "a.txt", "a\n", "first");

        await server.CallAsync("git_tag_create", new { repoPath = repo, name = "v1" });
        // A message makes v2 an annotated tag, which cat-file reports as a tag object; v1, with no
        // message, points straight at the commit.
        await server.CallAsync("git_tag_create", new { repoPath = repo, name = "v2", message = "release two" });
        var tags = await server.CallAsync("git_tag_list", new { repoPath = repo, withMessages = true });
        Assert.Contains("v1", tags);
        Assert.Contains("release two", tags);
        Assert.Equal("commit", Server.Git(repo, "cat-file", "-t", "v1"));
        Assert.Equal("tag", Server.Git(repo, "cat-file", "-t", "v2"));

        await server.CallAsync("git_tag_delete", new { repoPath = repo, name = "v1" });
        // Without withMessages only names are listed, and v2 is the only tag left.
        Assert.Equal("v2", await server.CallAsync("git_tag_list", new { repoPath = repo }));
    }

    [Fact]
    public async Task Remote_tools_manage_remotes_and_push_fetch_and_pull_through_a_bare_repository()
    {
        await using var server = await Server.StartAsync();
        var bare = server.PathOf("remote.git");
        // initialBranch main gives the bare repository the branch that rev-parse main checks after
        // the push.
        await server.CallAsync("git_init", new { path = bare, bare = true, initialBranch = "main" });
        var repo = await server.NewRepoAsync("repo");
        await server.CommitFileAsync(repo, "a.txt", "a\n", "first");

        // The remote first points at a folder that doesn't exist, so the push below works only if
        // set_url took effect.
        await server.CallAsync("git_remote_add", new { repoPath = repo, name = "origin", url = server.PathOf("nowhere") });
        await server.CallAsync("git_remote_set_url", new { repoPath = repo, name = "origin", url = bare });
        Assert.Contains(bare, await server.CallAsync("git_remote_list", new { repoPath = repo }));
        // setUpstream with no remote or refspec pushes the current branch and records origin as
        // its upstream, which the later pull and the remote-less push use.
        await server.CallAsync("git_push", new { repoPath = repo, setUpstream = true });
        Assert.Equal(Server.Git(repo, "rev-parse", "HEAD"), Server.Git(bare, "rev-parse", "main"));

        var other = server.PathOf("other");
        await server.CallAsync("git_clone", new { url = bare, destination = other });
        // The clone gets its own user name and email before a commit is made in it.
        await server.CallAsync("git_config_set", new { repoPath = other, key = "user.name", value = "Other" });
        await server.CallAsync("git_config_set", new { repoPath = other, key = "user.email", value = "other@example.com" });
        await server.CommitFileAsync(other, "b.txt", "b\n", "second");
        await server.CallAsync("git_push", new { repoPath = other });

        await server.CallAsync("git_fetch", new { repoPath = repo });
        // Fetch moves only the remote-tracking origin/main; HEAD catches up through the pull
        // below.
        Assert.Equal(Server.Git(other, "rev-parse", "HEAD"), Server.Git(repo, "rev-parse", "origin/main"));
        await server.CallAsync("git_pull", new { repoPath = repo });
        Assert.Equal(Server.Git(other, "rev-parse", "HEAD"), Server.Git(repo, "rev-parse", "HEAD"));

        // Refspecs without a remote: the first refspec must not be taken for the remote.
        await server.CommitFileAsync(repo, "c.txt", "c\n", "third");
        // With no remote given, "main" is sent as a refspec and the push goes to the upstream
        // remote.
        await server.CallAsync("git_push", new { repoPath = repo, refspecs = new[] { "main" } });
        await server.CallAsync("git_fetch", new { repoPath = other, refspecs = new[] { "main" } });
        Assert.Equal(Server.Git(repo, "rev-parse", "HEAD"), Server.Git(other, "rev-parse", "origin/main"));

        await server.CallAsync("git_remote_remove", new { repoPath = repo, name = "origin" });
        // With no remotes left, remote list prints nothing and the no-output text comes back.
        Assert.Equal("(done, no output)", await server.CallAsync("git_remote_list", new { repoPath = repo }));
    }

    [Fact]
    public async Task Config_tools_set_get_and_list_local_and_global_values()
    {
        await using var server = await Server.StartAsync();
        var repo = await server.NewRepoAsync("repo");

        await server.CallAsync("git_config_set", new { repoPath = repo, key = "test.local", value = "here" });
        // Global scope needs no repoPath; the value is expected in the .gitconfig file that PathOf
        // names, as the check below reads.
        await server.CallAsync("git_config_set", new { key = "test.global", value = "everywhere", scope = "global" });
        Assert.Equal("here", await server.CallAsync("git_config_get", new { repoPath = repo, key = "test.local" }));
        Assert.Equal("everywhere", await server.CallAsync("git_config_get", new { key = "test.global", scope = "global" }));
        Assert.Contains("everywhere", File.ReadAllText(server.PathOf(".gitconfig")));
        Assert.Contains("test.local=here", await server.CallAsync("git_config_list", new { repoPath = repo, scope = "local" }));
        Assert.Contains("test.global=everywhere", await server.CallAsync("git_config_list", new { scope = "global" }));

        // git config exits with 1 for a key that isn't set; the tool answers with a sentence
        // instead of failing.
        Assert.Equal("test.none is not set.", await server.CallAsync("git_config_get", new { repoPath = repo, key = "test.none" }));
        // An unknown scope is refused even though the key exists locally.
        Assert.Contains("Unknown scope 'bogus'", await server.FailAsync("git_config_get", new { key = "test.local", scope = "bogus" }));
    }

    [Fact]
    public async Task Run_passes_a_subcommand_through_and_refuses_global_options()
    {
        await using var server = await Server.StartAsync();
        var repo = await server.NewRepoAsync("repo");
        await server.CommitFileAsync(repo, "a.txt", "a\n", "first");

        // readOnly runs the subcommand as a read; the answer is rev-parse's commit id with its
        // newline trimmed, equal to what git prints directly.
        var head = await server.CallAsync("git_run", new { repoPath = repo, args = new[] { "rev-parse", "HEAD" }, readOnly = true });
        Assert.Equal(Server.Git(repo, "rev-parse", "HEAD"), head);
        // An option such as -C before the subcommand would change the folder git works in, so args
        // that don't begin with the subcommand are refused.
        Assert.Contains("Start args with the git subcommand", await server.FailAsync("git_run", new { repoPath = repo, args = new[] { "-C", "/", "status" } }));
    }
}
